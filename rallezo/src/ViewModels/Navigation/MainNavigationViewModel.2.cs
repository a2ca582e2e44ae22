/*
 * Drives the main window's navigation: seven work tabs, two footer entries and a title that
 * follows the selected tab's header. Construction fills both tab collections, selects the file
 * naming tab directly, then watches SelectedTabViewModel so SetTitle re-subscribes to each newly
 * selected tab's Header. Choosing a footer entry does not change the selection. Instead the setter
 * runs OpenSettingsCommand or OpenAccountsCommand, and whatever observes those commands gets back
 * the string that was passed in.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using rallezo.Services.Subscription;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Pagination;
using rallezo.ViewModels.Splitting;
using rallezo.ViewModels.Tacet;
using rallezo.Lang;
using ReactiveUI;

namespace rallezo.ViewModels.Navigation
{
	public class MainNavigationViewModel : NavigationViewModelBase
	{
		private readonly SplittingViewModel _splittingViewModel;
		private readonly EditingViewModel _editingViewModel;
		private readonly FileNamingViewModel _fileNamingViewModel;
		private readonly PrintingViewModel _printingViewModel;
		private readonly ISubscriptionService _subscriptionService;
		private readonly PaginationViewModel _paginationViewModel;
		private readonly TacetViewModel _tacetViewModel;

		private TranslationSource _translationSource;
		private readonly SettingsFooterViewModel _settingsFooterViewModel;
        private readonly AccountFooterViewModel _accountsFooterViewModel;
        /// <summary>
        /// Holds the Header subscription of the currently selected tab; SetTitle disposes it before
        /// subscribing to the next tab, so later header changes on an earlier tab no longer
        /// overwrite Title.
        /// </summary>
        private IDisposable disposable;

        public SplittingViewModel SplittingViewModel => _splittingViewModel;
		public EditingViewModel EditingViewModel => _editingViewModel;
		public FileNamingViewModel FileNamingViewModel => _fileNamingViewModel;
		public PrintingViewModel PrintingViewModel => _printingViewModel;
		public ISubscriptionService SubscriptionService => _subscriptionService;
		public PaginationViewModel PaginationViewModel => _paginationViewModel;

		public TacetViewModel TacetViewModel => _tacetViewModel;

		public MainNavigationViewModel(
			ISubscriptionService subscriptionService,
			FileNamingViewModel fileNamingViewModel,
			CroppingViewModel croppingViewModel,
			PaginationViewModel paginationViewModel,
			EditingViewModel editingViewModel,
			PrintingViewModel printingViewModel,
			SplittingViewModel splittingViewModel,
			TacetViewModel tacetViewModel,
			SettingsFooterViewModel settingsFooterViewModel,
            AccountFooterViewModel accountsFooterViewModel,
            TranslationSource translationSource
		)
		{
			this._subscriptionService = subscriptionService;
			this._settingsFooterViewModel = settingsFooterViewModel;
			this._accountsFooterViewModel = accountsFooterViewModel;
			
			this._editingViewModel = editingViewModel;
			this._splittingViewModel = splittingViewModel;
			this._fileNamingViewModel = fileNamingViewModel;
			this._printingViewModel = printingViewModel;
			this._paginationViewModel = paginationViewModel;
			this._tacetViewModel = tacetViewModel;
			this._translationSource = translationSource;

			// The cropping view model is kept only in this collection, with no field or property
			// of its own.
			_tabViewModels = new ObservableCollection<TabViewModelBase>
			{
				splittingViewModel,
				fileNamingViewModel,
				croppingViewModel,
				paginationViewModel,
				tacetViewModel,
				editingViewModel,
				printingViewModel
			};

			// Set on the field, bypassing the overridden setter; WhenAnyValue below emits this
			// current value when subscribed, so Title starts as the file naming tab's header.
			_selectedTabViewModel = fileNamingViewModel;

			_footerTabViewModels = new ObservableCollection<TabViewModelBase>
			{
				_accountsFooterViewModel,
				_settingsFooterViewModel
			};

			OpenSettingsCommand = ReactiveCommand.Create<string, string>(OpenSettings);
            OpenAccountsCommand = ReactiveCommand.Create<string, string>(OpenAccounts);

            this.WhenAnyValue(vm => vm.SelectedTabViewModel).Subscribe(SetTitle);
        }

        private void SetTitle(object? selectedTabViewModel)
        {
            // IsAssignableFrom returns false for a null type, so a null selection leaves both the
            // title and the current header subscription untouched.
            if (typeof(TabViewModelBase).IsAssignableFrom(selectedTabViewModel?.GetType()))
            {
                TabViewModelBase vm = (TabViewModelBase) selectedTabViewModel!;

                disposable?.Dispose();
                disposable = vm.WhenAnyValue(vm => vm.Header)
                    .Subscribe(header =>
                    {
                        Title = header!;
                    });
            }
            
        }

        public async Task Initialize()
		{

		}

		public override object SelectedTabViewModel
		{
			get => _selectedTabViewModel!;
			set
			{
				// The footer checks must come before the TabViewModelBase case, because the footer
				// view models are tab view models too and would otherwise become the selected tab;
				// here the selection stays as it was.
				if (value is SettingsFooterViewModel)
				{
					// Subscribe is needed to actually run the command; the argument comes straight
					// back as its result.
					OpenSettingsCommand.Execute("File").Subscribe();
				}
                else if (value is AccountFooterViewModel)
                {
                    OpenAccountsCommand.Execute("UserProfile").Subscribe();
                }
				else if (value is TabViewModelBase temp)
				{
					this.RaiseAndSetIfChanged(ref _selectedTabViewModel, temp);
				}
			}
		}

		private ObservableCollection<TabViewModelBase> _tabViewModels;
		public ObservableCollection<TabViewModelBase> TabViewModels
		{
			get => _tabViewModels;
			private set => this.RaiseAndSetIfChanged(ref _tabViewModels, value);
		}

		ObservableCollection<TabViewModelBase>? _mainTabViewModels;
		public ObservableCollection<TabViewModelBase>? MainTabViewModels
		{
			get => _mainTabViewModels;
			set => _mainTabViewModels = value;
		}

		ObservableCollection<TabViewModelBase>? _footerTabViewModels = new ObservableCollection<TabViewModelBase>();
		public ObservableCollection<TabViewModelBase>? FooterTabViewModels
		{
			get => _footerTabViewModels;
			set => _footerTabViewModels = value;
		}

		public ReactiveCommand<string, string> OpenSettingsCommand { get; }

		/// <summary>
		/// Identity function: the command's value is just the argument supplied by the caller, such
		/// as File or UserProfile from the setter.
		/// </summary>
		private string OpenSettings(string input)
		{
			return input;
		}

        public ReactiveCommand<string, string> OpenAccountsCommand { get; }

        private string OpenAccounts(string input)
        {
            return input;
        }
    }
}
