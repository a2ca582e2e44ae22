/*
 * Code-behind for the PDF password dialog that loads its markup and focuses the password box.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace rallezo.Views.Dialogs;

public partial class PdfPasswordDialogView : UserControl
{
    public PdfPasswordDialogView() { InitializeComponent(); }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // This runs after load, once the box named in the markup is in the visual tree and can
        // take focus.
        PasswordBox.Focus();
    }
}
