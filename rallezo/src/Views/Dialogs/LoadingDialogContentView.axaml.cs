/*
 * Code-behind whose constructor only loads the markup showing the spinner and status message.
 */
using Avalonia.Controls;

namespace rallezo.Views.Dialogs;

public partial class LoadingDialogContentView : UserControl
{
    public LoadingDialogContentView() { InitializeComponent(); }
}
