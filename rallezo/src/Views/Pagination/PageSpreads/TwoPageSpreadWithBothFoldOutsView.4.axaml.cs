/*
 * Avalonia reactive user control whose view model is a TwoPageSpreadWithBothFoldOuts; its
 * constructor only calls InitializeComponent to build the control's layout from its markup.
 */
using System.Reactive.Linq;
using Avalonia.Controls;
using DynamicData;
using DynamicData.Binding;
using rallezo.ViewModels.Pagination.PageSpreads;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithBothFoldOutsView : ReactiveUI.Avalonia.ReactiveUserControl<TwoPageSpreadWithBothFoldOuts>
{
    public TwoPageSpreadWithBothFoldOutsView()
    {
        InitializeComponent();
    }
}
