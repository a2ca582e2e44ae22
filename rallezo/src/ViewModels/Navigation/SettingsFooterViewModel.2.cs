/*
 * Footer tab for settings, with localized header and tooltip keys and a cog icon.
 */
using rallezo.Lang;

namespace rallezo.ViewModels.Navigation
{
	public class SettingsFooterViewModel : TabViewModelBase
	{
		public SettingsFooterViewModel(TranslationSource translationSource) : base(translationSource, "Settings", "SettingsToolTip")
		{
			_icon = "mdi-cog";
		}
	}
}
