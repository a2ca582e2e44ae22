/*
 * Avalonia user control whose constructor loads its markup-defined content.
 */
using Avalonia;
using Avalonia.Controls;

namespace rallezo.Views.Editor;

public partial class RegionSelectionRectangle : UserControl
{
    public RegionSelectionRectangle()
    {
        // Builds the visual tree declared in the control's markup.
        InitializeComponent();
    }
}
