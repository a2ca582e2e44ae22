/*
 * Avalonia view code-behind typed to InstrumentSettingsViewModel through ReactiveUserControl.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Instrument;

namespace rallezo.Views.Settings.Instrument;

public partial class InstrumentSettingsView : ReactiveUserControl<InstrumentSettingsViewModel>
{
	public InstrumentSettingsView()
	{
		// Loads the paired markup, creating its controls.
		this.InitializeComponent();
	}
}
