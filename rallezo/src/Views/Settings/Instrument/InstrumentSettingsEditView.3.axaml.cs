/*
 * Code-behind for the instrument settings screen, tied to its view model type, that loads the
 * declared layout.
 */
using Avalonia.Interactivity;
using rallezo.ViewModels.Settings.Instrument;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Instrument;

public partial class InstrumentSettingsEditView: ReactiveUserControl<InstrumentSettingsEditViewModel>
{
    public InstrumentSettingsEditView()
    {
        // Creates the controls declared for this view. It must run before any named control is
        // used.
        InitializeComponent();
    }
}
