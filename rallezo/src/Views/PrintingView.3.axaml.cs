/*
 * Code-behind for a ReactiveUI user control whose data context is PrintingViewModel; the
 * constructor loads the markup, then registers activation handling.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using ReactiveUI;
using ReactiveUI.Avalonia;
using rallezo.ViewModels;
using Splat;

namespace rallezo.Views;

public partial class PrintingView : ReactiveUserControl<PrintingViewModel>
{
    public PrintingView()
    {
        // Must run first so the markup's resources and controls exist before activation.
        InitializeComponent();

        // Anything added to disposables is disposed when the view deactivates.
        this.WhenActivated(disposables =>
        {
        });
    }
}
