/*
 * Code-behind for a control whose markup displays the view model's ContentViewModel.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Navigation;

namespace rallezo.Views.Navigation;

public partial class AccountNavigationHostView : ReactiveUserControl<AccountNavigationHostViewModel>
{
	public AccountNavigationHostView()
	{
		// Loads the markup that creates that Content binding.
		InitializeComponent();
	}
}
