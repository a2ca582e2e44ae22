/*
 * Reactive Avalonia view that displays a SinglePageSpread view model.
 */
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

/// <summary>
/// SinglePageSpreadView.xaml の相互作用ロジック
/// </summary>
public partial class SinglePageSpreadView : ReactiveUserControl<SinglePageSpread>
{
    public SinglePageSpreadView()
    {
        // Loads the markup, so named controls exist only after this call.
        InitializeComponent();
    }
}
