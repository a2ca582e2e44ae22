#nullable enable

using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Services;
using rallezo.ViewModels;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class CroppingView : ReactiveUserControl<CroppingViewModel>
{
}
