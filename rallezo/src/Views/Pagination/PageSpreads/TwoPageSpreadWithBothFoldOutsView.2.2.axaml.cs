/*
 * Avalonia reactive user control typed to the TwoPageSpreadWithBothFoldOuts view model, with its
 * layout defined entirely in XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using ReactiveUI.Avalonia;
using rallezo.Controls;
using rallezo.ViewModels.Pagination.PageSpreads;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithBothFoldOutsView : ReactiveUserControl<TwoPageSpreadWithBothFoldOuts>
{
    public TwoPageSpreadWithBothFoldOutsView()
    {
        // Builds the control tree from the paired XAML, so the controls declared there exist only
        // after this call.
        AvaloniaXamlLoader.Load(this);
    }
}
