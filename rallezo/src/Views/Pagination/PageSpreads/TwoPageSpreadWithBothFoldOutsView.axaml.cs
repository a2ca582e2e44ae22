/*
 * Loads the view's XAML, then finds the four named Page panels in its name scope and assigns them
 * to the view's panel members.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Pagination.PageSpreads;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ReactiveUI;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithBothFoldOutsView : ReactiveUserControl<TwoPageSpreadWithBothFoldOuts>
{
    public TwoPageSpreadWithBothFoldOutsView()
    {
        this.InitializeComponent();
    }
}
