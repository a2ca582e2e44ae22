/*
 * Code-behind that only loads the panel's markup-defined icon and hint.
 */
using Avalonia.Controls;
using Projektanker.Icons.Avalonia;

namespace rallezo.Controls;

public partial class AddFiles : UserControl
{
    public AddFiles()
    {
        // Without this call the panel shows nothing.
        InitializeComponent();
    }
}
