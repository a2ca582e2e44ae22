/*
 * Loads the dialog's markup; its compiled bindings drive every field, preview and error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace rallezo.Views.Settings.File;

public partial class EditSectionNamingGroupDialogView : UserControl
{
    public EditSectionNamingGroupDialogView()
    {
        // Without this call, none of the markup's controls exist.
        InitializeComponent();
    }
}
