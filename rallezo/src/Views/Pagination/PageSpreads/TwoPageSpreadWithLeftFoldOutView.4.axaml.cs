/*
 * Declares the Avalonia control shown for a TwoPageSpreadWithLeftFoldOut view model, which it
 * receives as its reactive ViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using rallezo.ViewModels.Pagination;
using rallezo.ViewModels.Pagination.PageSpreads;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Pagination.PageSpreads;

public partial class TwoPageSpreadWithLeftFoldOutView : ReactiveUserControl<TwoPageSpreadWithLeftFoldOut>
{
	public TwoPageSpreadWithLeftFoldOutView()
	{
		// Builds the child controls from the paired XAML markup.
		InitializeComponent();
	}
}
