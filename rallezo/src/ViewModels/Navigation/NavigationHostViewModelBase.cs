/*
 * Wraps one navigation view model as swappable content; replacing ContentViewModel raises change
 * notification only when the new value differs.
 */
using ReactiveUI;

namespace rallezo.ViewModels.Navigation;

public class NavigationHostViewModelBase : ViewModelBase
{
    public NavigationHostViewModelBase(INavigationViewModelBase contentViewModel)
    {
        _contentViewModel = contentViewModel;
    }

    private INavigationViewModelBase _contentViewModel;

    public INavigationViewModelBase ContentViewModel
    {
        get => _contentViewModel;
        set => this.RaiseAndSetIfChanged(ref _contentViewModel, value);
    }
}
