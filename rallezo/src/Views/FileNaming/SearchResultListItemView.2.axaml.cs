/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;

namespace rallezo.Views.FileNaming;


public partial class SearchResultListItemView : UserControl
{
    public SearchResultListItemView()
    {
        // Builds the child controls from the markup; skipping this leaves the view empty.
        this.InitializeComponent();
    }
}
