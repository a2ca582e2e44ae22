/*
 * Avalonia user control whose constructor builds its visual tree from the paired markup file.
 */
using Avalonia.Controls;
using Projektanker.Icons.Avalonia;

namespace rallezo.Views.Dialogs;

public partial class CheckoutProgressDialogView : UserControl
{
    public CheckoutProgressDialogView()
    {
        InitializeComponent();
    }
}
