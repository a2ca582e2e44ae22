namespace rallezo.Views.Settings.Printer
{
    public partial class PrintDefaultSettingsView : global::ReactiveUI.Avalonia.ReactiveUserControl<global::rallezo.ViewModels.Settings.Printer.PrintDefaultSettingsViewModel>
    {
    }
}
