/*
 * Avalonia dialog view typed to SendDiagnosticsDialogViewModel; its constructor just loads the
 * XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Media;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Dialogs;
using Avalonia.Markup.Xaml;

namespace rallezo.Views.Dialogs;

public partial class SendDiagnosticsDialogView : ReactiveUserControl<SendDiagnosticsDialogViewModel>
{
    public SendDiagnosticsDialogView()
    {
        // Without this call the view's declared controls are never created.
        this.InitializeComponent();
    }
}
