/*
 * Code-behind that only loads the search result entry's markup layout.
 */
using Avalonia.Controls;

namespace rallezo.Views.FileNaming;

public partial class SearchResultListItemView : UserControl
{
    public SearchResultListItemView()
    {
        // Named elements and bindings exist only after this call.
        InitializeComponent();
    }
}
