/*
 * Builds the selection overlay by loading its markup, whose elements all bind to the DataContext.
 */
using Avalonia.Controls;

namespace rallezo.Views.Editor;

public partial class RegionSelectionRectangle : UserControl
{
    public RegionSelectionRectangle()
    {
        InitializeComponent();
    }
}
