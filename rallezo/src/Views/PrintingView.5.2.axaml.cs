/*
 * Code-behind for a ReactiveUI Avalonia control showing a PrintingViewModel; the constructor
 * enables activation and loads the XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using rallezo.Services.Common.Printing;
using rallezo.ViewModels;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views;

public partial class PrintingView : ReactiveUserControl<PrintingViewModel>
{
    public PrintingView()
    {
        // Registers with ReactiveUI activation; the empty block adds no subscriptions to dispose.
        this.WhenActivated(d => { });
        InitializeComponent();
    }
}
