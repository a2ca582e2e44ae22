/*
 * Navigation view model contract: a selected tab object and a nullable title.
 */
namespace rallezo.ViewModels.Navigation;

public interface INavigationViewModelBase
{
    object? SelectedTabViewModel { get; set; }
    string? Title { get; set; }
}
