using rallezo.Lang;
using rallezo.ViewModels.Settings.Printer;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Printer;

public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
{
}
