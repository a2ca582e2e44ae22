/*
 * Creates the card control and loads its layout from its XAML markup.
 */
using Avalonia.Controls;

namespace rallezo.Views.FileNaming;

public partial class SearchResultCardView : UserControl
{
    public SearchResultCardView()
    {
        InitializeComponent();
    }
}
