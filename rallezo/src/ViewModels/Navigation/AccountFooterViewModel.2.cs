/*
 * Defines the Account tab for the navigation footer: it hands the "Account" and "AccountToolTip"
 * strings to the shared tab base and sets an account icon.
 */
using Microsoft.Extensions.DependencyInjection;
using rallezo.Lang;
using rallezo.ViewModels.Navigation.Tabs;

namespace rallezo.ViewModels.Navigation;

public class AccountFooterViewModel : TabViewModelBase {
    public AccountFooterViewModel(TranslationSource translationSource) : base(
        translationSource,
        "Account",
        "AccountToolTip"
    ) {
        _icon = "mdi-account";
    }
}
