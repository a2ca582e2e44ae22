using rallezo.Lang;
using rallezo.ViewModels.Settings.Instrumentation;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Instrumentation;

public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
}
