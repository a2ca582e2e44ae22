/*
 * Code-behind that loads the dialog's markup, which binds to AddPrintConfigurationDialogViewModel.
 */
using Avalonia.Controls;

namespace rallezo.Views.Settings.Printer;

public partial class AddPrintConfigurationDialogView : UserControl
{
    public AddPrintConfigurationDialogView()
    {
        // Builds the markup's controls; they exist only after this call.
        InitializeComponent();
    }
}
