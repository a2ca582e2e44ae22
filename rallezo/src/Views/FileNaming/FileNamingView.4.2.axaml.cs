using rallezo.ViewModels.FileNaming;
using System.Reactive;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using rallezo.Behaviors;
using rallezo.Domain;
using rallezo.Extensions;
using rallezo.Infrastructure;
using rallezo.Lang;
using rallezo.Services.IO;
using rallezo.Services.Windows;
using rallezo.ViewModels.DuplicatedFiles;
using rallezo.Views.DuplicatedFiles;
using ReactiveUI.Avalonia;
using Splat;

namespace rallezo.Views.FileNaming;

public partial class FileNamingView : ReactiveUserControl<FileNamingViewModel>
{
}
