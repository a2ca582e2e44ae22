/*
 * Code-behind for the instrumentation settings page, typed to its view model; all layout, bindings
 * and commands live in the XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using rallezo.ViewModels.Settings.Instrumentation;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Instrumentation;

/// <summary>
/// Represents the view for managing instrumentation configurations. 
/// </summary>
/// <remarks>This class is responsible for loading and initializing the XAML-based user interface associated with
/// the <see cref="InstrumentationSettingsViewModel"/>. It is part of the application's settings module.</remarks>
public partial class InstrumentationSettingsView : ReactiveUserControl<InstrumentationSettingsViewModel>
{
    public InstrumentationSettingsView()
    {
        // Builds the markup's controls, styles and bindings; without this call the view stays
        // empty.
        AvaloniaXamlLoader.Load( this );
    }
}
