/*
 * Code-behind for the support contact form, typed to its diagnostics view model.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Dialogs;

namespace rallezo.Views.Dialogs;

public partial class SendDiagnosticsDialogView : ReactiveUserControl<SendDiagnosticsDialogViewModel>
{
    public SendDiagnosticsDialogView()
    {
        // Loads the markup, which creates the named controls.
        InitializeComponent();
    }
}
