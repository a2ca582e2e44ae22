/*
 * Code-behind that loads the instrument list markup and ties it to its ReactiveUI view model.
 */
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Instrument;

public partial class InstrumentSettingsView : ReactiveUserControl<ViewModels.Settings.Instrument.InstrumentSettingsViewModel>
{
    /// <summary>
    /// Loads the paired markup; without this call the control has no content.
    /// </summary>
    public InstrumentSettingsView() => InitializeComponent();
}
