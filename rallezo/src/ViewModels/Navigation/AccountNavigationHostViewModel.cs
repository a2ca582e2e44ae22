/*
 * Wraps an account navigation in a navigation host. The base class receives it as the hosted
 * navigation, and the same instance is kept as a typed property so callers can reach
 * account-specific members such as tab selection.
 */
using rallezo.Lang;

namespace rallezo.ViewModels.Navigation;

/// <summary>
/// This class wraps 
/// <see cref="AccountNavigationViewModel"/>
/// </summary>
public sealed class AccountNavigationHostViewModel : NavigationHostViewModelBase
{
    public AccountNavigationViewModel AccountNavigationViewModel { get; }

    /// <summary>
    /// Constructs <see cref="AccountNavigationHostViewModel"/>
    /// </summary>
    /// <param name="accountNavigationViewModel">The account navigation to host.</param>
    public AccountNavigationHostViewModel(
        AccountNavigationViewModel accountNavigationViewModel) : base(accountNavigationViewModel)
    {
        AccountNavigationViewModel = accountNavigationViewModel;
    }
}
