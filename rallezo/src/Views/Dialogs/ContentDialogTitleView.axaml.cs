/*
 * Code-behind for the dialog title view's markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace rallezo.Views.Dialogs;

public partial class ContentDialogTitleView : UserControl
{
    public ContentDialogTitleView()
    {
        // Builds the controls from the paired markup, whose bindings target
        // ContentDialogTitleViewModel.
        this.InitializeComponent();
    }
}
