/*
 * Code-behind that ties the view to its ensemble edit view model and loads its markup.
 */
using Avalonia.Controls;
using rallezo.ViewModels.Settings.Ensemble;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Ensemble;

public partial class EnsembleSettingsEditView : ReactiveUserControl<EnsembleSettingsEditViewModel>
{
    public EnsembleSettingsEditView()
    {
        // Builds the controls from the compiled markup; without this call the view shows nothing.
        this.InitializeComponent();
    }
}
