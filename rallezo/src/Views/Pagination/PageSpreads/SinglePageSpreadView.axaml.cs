/*
 * Code-behind for the single-page spread view, which only loads its markup.
 */
using Avalonia.Controls;
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class SinglePageSpreadView : ReactiveUserControl<SinglePageSpread>
{
    public SinglePageSpreadView()
    {
        // Builds the markup's controls; without this call the view stays empty.
        this.InitializeComponent();
    }
}
