/*
 * Holds the three account tabs and keeps Title in step with the selected tab. Each selection,
 * direct or through SetSelectedTab, reaches SetTitle, which drops the previous tab's subscription
 * and follows the new tab's Header and culture. The title is rebuilt from the "AccountTitle"
 * string whenever either value changes.
 */
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Text;
using System.Threading.Tasks;
using ReactiveUI.Validation.Extensions;
using rallezo.Lang;
using rallezo.ViewModels.Account;
namespace rallezo.ViewModels.Navigation
{



    public sealed class AccountNavigationViewModel : NavigationViewModelBase, INavigationViewModelBase
    {
        private readonly TranslationSource _translationSource;
        public AccountNavigationViewModel(
            UserProfileViewModel userDetailsViewModel,
            PurchasingViewModel purchasingViewModel,
            UserDevicesViewModel userDevicesViewModel,
            TranslationSource translationSource
           )
        {
            _translationSource = translationSource;
            // This order (profile, devices, purchasing) is also the order in which InitialiseAsync
            // runs the tabs.
            TabViewModels = [userDetailsViewModel, userDevicesViewModel, purchasingViewModel];
            CloseCommand = ReactiveCommand.Create(() => { });
            // WhenAnyValue emits the current value at once, so SetTitle also runs here for the
            // initial selection, which may be null.
            this.WhenAnyValue(x => x.SelectedTabViewModel)
                .Subscribe(SetTitle);
        }

        /// <summary>
        /// Subscription to the selected tab's header; only one tab at a time may write Title.
        /// </summary>
        private IDisposable? disposable;
        private void SetTitle(object? selectedTabViewModel)
        {


            // A null or non-tab selection fails this check, leaving Title and the old subscription
            // as they were.
            if (typeof(TabViewModelBase).IsAssignableFrom(selectedTabViewModel?.GetType()))
            {
                var tabViewModel = (TabViewModelBase) selectedTabViewModel!;

                // Disposing first stops the previously selected tab from overwriting Title.
                disposable?.Dispose();

                // A null Header gives an empty title.
                disposable = tabViewModel.WhenAnyValue(vm => vm.Header, vm => vm._translationSource.CurrentCulture)
                    .Subscribe((change) =>
                            Title = change.Item1 == null ? "" : _translationSource.GetString("AccountTitle", change.Item1)
                    );

            }
        }

        public ObservableCollection<TabViewModelBase> TabViewModels { get; }

        /// <summary>
        /// An unknown name selects null, which SetTitle ignores.
        /// </summary>
        public void SetSelectedTab(string tabName) => SelectedTabViewModel = TabViewModels.Where(x => x.HeaderPropertyName == tabName).FirstOrDefault();


        public async Task InitialiseAsync()
        {
            // Tabs are awaited one after another, so an exception stops the tabs after it.
            foreach (var tab in TabViewModels)
                await tab.InitialiseAsync();

        }

        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    }
}
