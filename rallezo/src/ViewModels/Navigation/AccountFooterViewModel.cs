/*
 * Defines the account tab, passing its header and tooltip translation keys to the base class and
 * setting an account icon.
 */
using rallezo.Lang;

namespace rallezo.ViewModels.Navigation;

/// <summary>
/// Tab for account navigation
/// </summary>
public class AccountFooterViewModel : TabViewModelBase
{
    public AccountFooterViewModel(TranslationSource translationSource)
        : base(translationSource, "Account", "AccountToolTip")
    {
        _icon = "mdi-account";
    }
}
