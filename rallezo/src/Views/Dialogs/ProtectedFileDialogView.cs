/*
 * Code-behind that only loads the paired markup, whose bindings do everything.
 */
using Avalonia.Controls;

namespace rallezo.Views.Dialogs;

public partial class ProtectedFileDialogView : UserControl
{
    public ProtectedFileDialogView()
    {
        InitializeComponent();
    }
}
