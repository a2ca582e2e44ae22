/*
 * Reactive Avalonia view whose ViewModel property is typed to TwoPageSpreadWithRightFoldOut.
 */
using Avalonia.Input;
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithRightFoldOutView : ReactiveUserControl<TwoPageSpreadWithRightFoldOut>
{
    public TwoPageSpreadWithRightFoldOutView()
    {
        // Loads the paired markup that builds this control's visual content.
        InitializeComponent();
    }
}
