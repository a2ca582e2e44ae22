/*
 * Hosts a two-page spread control bound through ReactiveUI to its view model.
 */
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithLeftFoldOutView : ReactiveUserControl<TwoPageSpreadWithLeftFoldOut>
{
    public TwoPageSpreadWithLeftFoldOutView()
    {
        // Loads the paired markup, which creates the named page panels.
        InitializeComponent();
    }
}
