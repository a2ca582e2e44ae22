/*
 * Code-behind that types the spread view to its view model; the constructor only loads the markup.
 */
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithLeftFoldOutView : ReactiveUserControl<TwoPageSpreadWithLeftFoldOut>
{
    public TwoPageSpreadWithLeftFoldOutView()
    {
        InitializeComponent();
    }
}
