/*
 * Binds the printer settings control to its view model type and builds its content from the paired
 * markup.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Printer;

namespace rallezo.Views.Settings.Printer;

public partial class PrinterSettingsView : ReactiveUserControl<PrinterSettingsViewModel>
{
    public PrinterSettingsView()
    {
        // Without this load, the control shows nothing.
        AvaloniaXamlLoader.Load(this);
    }
}
