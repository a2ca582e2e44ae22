/*
 * Holds the view model a navigation host currently shows; replacing ContentViewModel raises a
 * change notification so bound views swap content.
 */
using ReactiveUI;

namespace rallezo.ViewModels.Navigation
{
	public class NavigationHostViewModelBase : ViewModelBase
	{
		private INavigationViewModelBase _contentViewModel;
		public NavigationHostViewModelBase(INavigationViewModelBase contentViewModel)
		{
			_contentViewModel = contentViewModel;
		}

		public INavigationViewModelBase ContentViewModel
		{
			get => _contentViewModel;
			set => this.RaiseAndSetIfChanged(ref _contentViewModel, value);
		}
	}
}
