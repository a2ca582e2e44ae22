/*
 * Builds the control from its markup, which reads an InstrumentationSettingsViewModel from its
 * DataContext.
 */
using Avalonia.Markup.Xaml;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Instrumentation;

namespace rallezo.Views.Settings.Instrumentation
{
    public partial class InstrumentationSettingsView :  ReactiveUserControl<InstrumentationSettingsViewModel> 
    {
        public InstrumentationSettingsView() {
            // Without this call the control has no children and no bindings.
            AvaloniaXamlLoader.Load(this);
        }
    }
}
