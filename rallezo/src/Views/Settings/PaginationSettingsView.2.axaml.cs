/*
 * Code-behind for a ReactiveUI user control typed to PaginationSettingsViewModel; it only loads
 * its markup.
 */
using ReactiveUI;
using Avalonia.Controls;
using Avalonia.Reactive;
using rallezo.ViewModels.Settings;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Settings;

public partial class PaginationSettingsView : ReactiveUserControl<PaginationSettingsViewModel>
{
    public PaginationSettingsView()
    {
        // Builds the control tree from the paired XAML before anything uses its controls.
        InitializeComponent();
    }
}
