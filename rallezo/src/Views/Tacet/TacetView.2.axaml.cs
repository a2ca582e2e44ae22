using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.Options;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections;
using rallezo.ViewModels.Tacet;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.Views.FileNaming;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Tacet;

public partial class TacetView : ReactiveUserControl<TacetViewModel>
{
}
