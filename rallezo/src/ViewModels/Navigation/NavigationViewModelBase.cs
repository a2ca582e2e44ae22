/*
 * Base for navigators that expose a selected tab and a Title, both raising change notifications.
 */
using ReactiveUI;

namespace rallezo.ViewModels.Navigation;

public class NavigationViewModelBase : ViewModelBase, INavigationViewModelBase
{
    protected TabViewModelBase? _selectedTabViewModel;
    public virtual object? SelectedTabViewModel
    {
        get => _selectedTabViewModel;
        set
        {
            // Null and non-tab values are ignored, so this setter can never clear the selection.
            if (value is TabViewModelBase tabViewModel)
            {
                this.RaiseAndSetIfChanged(ref _selectedTabViewModel, tabViewModel);
            }
        }
    }
    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }
    private string _title = string.Empty;
}
