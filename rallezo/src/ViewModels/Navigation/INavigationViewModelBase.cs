/*
 * Gives navigation code a settable selected tab view model and a settable title.
 */
namespace rallezo.ViewModels.Navigation;

public interface INavigationViewModelBase
{
    object SelectedTabViewModel { get; set; }
    string Title { get; set; }
}
