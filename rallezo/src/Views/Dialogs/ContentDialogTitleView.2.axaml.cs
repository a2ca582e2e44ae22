/*
 * Code-behind for a user control; its constructor only loads the control's markup.
 */
using Avalonia.Controls;

namespace rallezo.Views.Dialogs;

public partial class ContentDialogTitleView : UserControl
{
    public ContentDialogTitleView()
    {
        InitializeComponent();
    }
}
