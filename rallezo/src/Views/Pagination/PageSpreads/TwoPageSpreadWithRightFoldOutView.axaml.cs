/*
 * Code-behind for a ReactiveUserControl whose ViewModel property is typed to
 * TwoPageSpreadWithRightFoldOut; the paired markup supplies the layout.
 */
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithRightFoldOutView : ReactiveUserControl<TwoPageSpreadWithRightFoldOut>
{
    public TwoPageSpreadWithRightFoldOutView()
    {
        // Loads the paired markup; named controls don't exist before this call.
        this.InitializeComponent();
    }
}
