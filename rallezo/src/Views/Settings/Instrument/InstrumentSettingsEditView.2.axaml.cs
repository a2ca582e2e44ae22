using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Instrument;

namespace rallezo.Views.Settings.Instrument;

public partial class InstrumentSettingsEditView : ReactiveUserControl<InstrumentSettingsEditViewModel>
{
}
