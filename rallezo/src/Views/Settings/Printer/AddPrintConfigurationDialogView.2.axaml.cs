using Avalonia.Controls;

namespace rallezo.Views.Settings.Printer;

/// Code-behind for the Add Print Configuration dialog.
public partial class AddPrintConfigurationDialogView : UserControl
{
    public AddPrintConfigurationDialogView()
    {
        InitializeComponent();
    }
}
