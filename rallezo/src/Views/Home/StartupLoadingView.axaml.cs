/*
 * Code-behind for the startup loading screen, typed to its view model.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Home;

namespace rallezo.Views.Home;

public partial class StartupLoadingView : ReactiveUserControl<StartupLoadingViewModel>
{
    public StartupLoadingView()
    {
        // Builds the visuals from the markup; without it nothing is shown.
        InitializeComponent();
    }
}
