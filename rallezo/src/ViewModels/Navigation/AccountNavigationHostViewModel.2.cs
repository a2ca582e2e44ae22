/*
 * Wraps an account navigation view model in the shared navigation host base and also exposes it as
 * a typed property.
 */
namespace rallezo.ViewModels.Navigation;

public sealed class AccountNavigationHostViewModel : NavigationHostViewModelBase {
    public AccountNavigationViewModel AccountNavigationViewModel { get; }

    public AccountNavigationHostViewModel(
        AccountNavigationViewModel accountNavigationViewModel
    ) : base(accountNavigationViewModel) {
        AccountNavigationViewModel = accountNavigationViewModel;
    }
}
