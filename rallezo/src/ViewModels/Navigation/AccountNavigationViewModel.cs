/*
 * Holds the account tabs for profile, devices and purchasing, and keeps Title in step with the
 * selected tab. Selecting a tab swaps in one inner subscription, which rebuilds the title from
 * that tab's header whenever the header or culture changes. InitialiseAsync prepares the tabs one
 * at a time, and Dispose tears down both subscriptions and then every tab.
 */
using rallezo.Lang;
using rallezo.ViewModels.Account;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Navigation;

public sealed class AccountNavigationViewModel : NavigationViewModelBase, INavigationViewModelBase
{
    private readonly TranslationSource _translationSource;
    /// <summary>
    /// Holds only the header subscription of the currently selected tab. It is replaced on each
    /// selection and disposed with the view model.
    /// </summary>
    private IDisposable? disposable;
    private readonly IDisposable _selectedTabSubscription;

    public AccountNavigationViewModel(UserProfileViewModel userDetailsViewModel,
        PurchasingViewModel purchasingViewModel, UserDevicesViewModel userDevicesViewModel,
        TranslationSource translationSource)
    {
        _translationSource = translationSource;
        TabViewModels =
        [
            userDetailsViewModel,
            userDevicesViewModel,
            purchasingViewModel
        ];

        CloseCommand = ReactiveCommand.Create(() => { });

        _selectedTabSubscription = this
            .WhenAnyValue(x => x.SelectedTabViewModel)
            .Subscribe(SetTitle);
    }

    private void SetTitle(object? selectedTabViewModel)
    {
        // IsAssignableFrom is false for a null type, so when the selection is cleared or is not a
        // tab, the earlier subscription and Title stay as they are.
        if (typeof(TabViewModelBase).IsAssignableFrom(selectedTabViewModel?.GetType()))
        {
            TabViewModelBase tab = (TabViewModelBase)selectedTabViewModel!;
            disposable?.Dispose();
            disposable = tab.WhenAnyValue(vm => vm.Header, vm => vm._translationSource.CurrentCulture)
                .Subscribe(change =>
                {
                    // A null header gives an empty title. Otherwise the header fills the
                    // translated AccountTitle format, so a culture switch reformats both the
                    // header and the surrounding text.
                    Title = change.Property1 == null
                        ? "" : _translationSource.GetString("AccountTitle", change.Property1);
                });
        }
    }

    public ObservableCollection<TabViewModelBase> TabViewModels { get; }

    public void SetSelectedTab(string tabName)
    {
        // The first tab whose HeaderPropertyName matches wins. An unknown name selects nothing,
        // which leaves Title unchanged through SetTitle.
        SelectedTabViewModel = TabViewModels.Where(x => x.HeaderPropertyName == tabName).FirstOrDefault();
    }

    public async Task InitialiseAsync()
    {
        // Tabs are initialised in list order, each one awaited before the next, so a failure in
        // one stops the tabs after it.
        foreach (var item in TabViewModels)
            await item.InitialiseAsync();
    }

    /// <summary>
    /// The command for closing the account navigation.
    /// </summary>
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Subscriptions are disposed before the tabs so that no title update runs against a
            // tab that is already disposed.
            _selectedTabSubscription.Dispose();
            disposable?.Dispose();
            foreach (var tabViewModel in TabViewModels)
                tabViewModel.Dispose();
        }
        base.Dispose(disposing);
    }
}
