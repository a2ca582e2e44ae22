/*
 * Code-behind for the checkout progress dialog's markup view.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace rallezo.Views.Dialogs;

public partial class CheckoutProgressDialogView : UserControl
{
    public CheckoutProgressDialogView()
    {
        // Builds the controls from the paired markup, whose bindings target
        // CheckoutProgressDialogViewModel.
        this.InitializeComponent();
    }
}
