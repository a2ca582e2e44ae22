/*
 * Footer entry for settings, built from its header and tooltip keys, with a cog icon.
 */
using rallezo.Lang;

namespace rallezo.ViewModels.Navigation;

public class SettingsFooterViewModel : TabViewModelBase
{
    public SettingsFooterViewModel(TranslationSource translationSource)
        : base(translationSource, "Settings", "SettingsToolTip")
    {
        _icon = "mdi-cog";
    }
}
