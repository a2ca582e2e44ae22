/*
 * Shows one tab as a navigation page, copying its header into the title once at construction.
 */
using rallezo.ViewModels.Settings;

namespace rallezo.ViewModels.Navigation;

public class SingleTabNavigationViewModel<TTab> : NavigationViewModelBase where TTab : TabViewModelBase
{
    public SingleTabNavigationViewModel(TTab tab) : base()
    {
        SelectedTabViewModel = tab;
        Title = tab.Header;
    }
}
