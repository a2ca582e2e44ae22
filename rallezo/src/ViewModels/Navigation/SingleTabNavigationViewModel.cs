/*
 * Shows one tab as a whole screen, titled once from that tab's header at construction, and
 * disposes the tab along with itself.
 */
using ReactiveUI;

namespace rallezo.ViewModels.Navigation;

public class SingleTabNavigationViewModel<TTab> : NavigationViewModelBase where TTab : TabViewModelBase
{
    public SingleTabNavigationViewModel(TTab tab)
    {
        SelectedTabViewModel = tab;
        Title = tab.Header;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _selectedTabViewModel?.Dispose();
        }
        base.Dispose(disposing);
    }
}
