/*
 * Settings view typed to PaginationSettingsViewModel; its constructor only loads the markup
 * layout.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Settings;

namespace rallezo.Views.Settings;

public partial class PaginationSettingsView : ReactiveUserControl<PaginationSettingsViewModel>
{
    public PaginationSettingsView()
    {
        // Builds the declared controls so their compiled bindings can attach to the view model.
        InitializeComponent();
    }
}
