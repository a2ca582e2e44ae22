/*
 * Loads the import-preview markup into a reactive control whose view model type is
 * SettingsImportPlanItemViewModel.
 */
using Avalonia.Markup.Xaml;
using rallezo.ViewModels.Settings.Transfer;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings.Transfer;

public class SettingsImportPreviewView : ReactiveUserControl<SettingsImportPlanItemViewModel>
{
    public SettingsImportPreviewView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Builds the cards, lists and bindings declared in the matching markup onto this instance.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
