/*
 * Base for navigators holding a selected tab and a title; the selection accepts only
 * TabViewModelBase instances, ignoring other values, and both properties notify on change.
 */
using ReactiveUI;

namespace rallezo.ViewModels.Navigation
{
	public class NavigationViewModelBase : ViewModelBase, INavigationViewModelBase
	{
		protected TabViewModelBase _selectedTabViewModel;
		public virtual object SelectedTabViewModel
		{
			get => _selectedTabViewModel;
			set
			{
				if (value is TabViewModelBase vm)
				{
					this.RaiseAndSetIfChanged(ref _selectedTabViewModel, vm);
				}
			}
		}

		private string _title = "";
		public string Title
		{
			get => _title;
			set => this.RaiseAndSetIfChanged(ref _title, value);
		}
	}
}
