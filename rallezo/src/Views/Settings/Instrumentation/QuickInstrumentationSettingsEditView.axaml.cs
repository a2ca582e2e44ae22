/*
 * Loads the page's XAML markup when constructed, and types its view model as
 * QuickInstrumentationSettingsEditViewModel through ReactiveUserControl.
 */
namespace rallezo.Views.Settings.Instrumentation;

using Avalonia.Controls;
using Avalonia.Interactivity;
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Instrumentation;

public partial class QuickInstrumentationSettingsEditView : ReactiveUserControl<QuickInstrumentationSettingsEditViewModel>
{
    public QuickInstrumentationSettingsEditView()
    {
        InitializeComponent();
    }
}
