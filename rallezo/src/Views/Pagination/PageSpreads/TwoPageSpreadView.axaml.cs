/*
 * Code-behind that ties the two-page spread markup to its TwoPageSpread view model.
 */
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadView : ReactiveUserControl<TwoPageSpread>
{
    /// <summary>
    /// Loads the markup; without this call the control has no content.
    /// </summary>
    public TwoPageSpreadView() { this.InitializeComponent(); }
}
