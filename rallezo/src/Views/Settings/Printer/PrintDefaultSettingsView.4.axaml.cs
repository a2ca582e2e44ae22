using rallezo.ViewModels.Settings.Printer;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Printer;

public partial class PrintDefaultSettingsView : ReactiveUserControl<PrintDefaultSettingsViewModel>
{
}
