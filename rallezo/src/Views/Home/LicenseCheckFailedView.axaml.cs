/*
 * Code-behind whose generic base types the view model that the XAML's retry button binds to.
 */
using Avalonia.Controls;
using rallezo.Lang;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Home;

public partial class LicenseCheckFailedView : ReactiveUserControl<ViewModels.Home.LicenseCheckFailedViewModel>
{
    public LicenseCheckFailedView()
    {
        // Loads the XAML layout, creating its controls and bindings.
        InitializeComponent();
    }
}
