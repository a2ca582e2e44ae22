/*
 * Code-behind that ties the ensemble table markup to EnsembleSettingsViewModel as a ReactiveUI
 * user control.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings.Ensemble;

namespace rallezo.Views.Settings.Ensemble;

public partial class EnsembleSettingsView : ReactiveUserControl<EnsembleSettingsViewModel>
{
    public EnsembleSettingsView()
    {
        // Loads the markup's tree; without this call the control shows nothing.
        InitializeComponent();
    }
}
