namespace rallezo.Views.Settings.Instrument;

using rallezo.ViewModels.Settings.Instrument;
using ReactiveUI.Avalonia;

public partial class InstrumentSettingsEditView : ReactiveUserControl<InstrumentSettingsEditViewModel>
{}
