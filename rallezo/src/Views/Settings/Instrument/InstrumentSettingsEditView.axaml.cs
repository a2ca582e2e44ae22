/*
 * Code-behind for the instrument settings editor, typed to its view model through
 * ReactiveUserControl.
 */
using Avalonia.Controls;
using rallezo.ViewModels.Settings.Instrument;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Instrument;

public partial class InstrumentSettingsEditView : ReactiveUserControl<InstrumentSettingsEditViewModel>
{
    public InstrumentSettingsEditView()
    {
        // Loads the paired markup layout; its controls exist only after this call.
        InitializeComponent();
    }
}
