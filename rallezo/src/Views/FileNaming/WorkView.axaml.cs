/*
 * Avalonia ReactiveUI view for WorkViewModel whose constructor only loads its XAML layout.
 */
using System.Reactive.Disposables;
using JetBrains.Annotations;
using Avalonia;
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.Lang;
using rallezo.ViewModels.FileNaming;
using ReactiveUI;

namespace rallezo.Views.FileNaming;

[UsedImplicitly]
public partial class WorkView : ReactiveUserControl<WorkViewModel>
{
    public WorkView()
    {
        // Builds the controls declared in the paired XAML.
        InitializeComponent();
    }
}
