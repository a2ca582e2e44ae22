/*
 * Builds the home screen from its markup, typed to HomeViewModel for its bindings.
 */
using rallezo.ViewModels.Home;
using ReactiveUI.Avalonia;

namespace rallezo.Views.Home;

public partial class HomeView : ReactiveUserControl<HomeViewModel>
{
    public HomeView()
    {
        // Creates the controls declared in the markup.
        InitializeComponent();
    }
}
