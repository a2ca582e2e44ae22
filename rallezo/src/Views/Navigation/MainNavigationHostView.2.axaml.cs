/*
 * Reactive user control whose view model type is MainNavigationHostViewModel.
 */
using ReactiveUI.Avalonia;
using rallezo.ViewModels.Navigation;

namespace rallezo.Views.Navigation;

public partial class MainNavigationHostView : ReactiveUserControl<MainNavigationHostViewModel>
{
    public MainNavigationHostView()
    {
        // Builds the controls declared in this view's AXAML markup.
        InitializeComponent();
    }
}
