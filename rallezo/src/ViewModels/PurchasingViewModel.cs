/*
 * Shows the subscription plans as product view models and runs a browser checkout for the chosen
 * plan. The checkout task starts before the progress dialog is shown; the dialog receives that
 * task and its cancellation source, and the outcome is read only after the dialog closes. A
 * successful checkout reloads the product list. An abandoned or failed checkout offers a retry
 * that re-enters the purchase flow from the start. The product list and the disposed flag are
 * shared by loading, disposal and purchase, so products are always disposed before the list is
 * cleared or replaced.
 */
using DynamicData;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.BillingManagement;
using rallezo.Services.Progress.Models;
using rallezo.Services.Results;
using rallezo.Services.Subscription;
using rallezo.Services.Subscription.Models;
using rallezo.Services.User;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.Purchasing;
using ReactiveUI;
using ReactiveUI.Primitives.Concurrency;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.ViewModels
{
    public class PurchasingViewModel : TabViewModelBase, Navigation.INavigationViewModelBase
    {
        readonly ISubscriptionService _subscriptionService;
        readonly ILogger<PurchasingViewModel> _logger;
        readonly IBillingManagementService _billingManagementService;
        readonly IUserSessionContext _userSessionContext;
        /// <summary>
        /// Set during disposal and checked after the asynchronous product fetch, so a fetch that
        /// finishes after the tab is disposed adds no new product view models.
        /// </summary>
        volatile bool _disposed;

        public PurchasingViewModel(
            ISubscriptionService subscriptionService,
            IBillingManagementService billingManagementService,
            ILogger<PurchasingViewModel> logger,
            TranslationSource translationSource,
            IUserSessionContext userSessionContext)
            : base(translationSource, "Subscriptions", "SubscriptionsToolTip")
        {
            _icon = "mdi-shopping";
            _logger = logger;
            _subscriptionService = subscriptionService;
            _billingManagementService = billingManagementService;
            _userSessionContext = userSessionContext;

            CloseCommand = ReactiveCommand.Create(Close);
            PurchasePlanCommand = ReactiveCommand.CreateFromTask<Guid>(PurchasePlan);
            ActivateCommand = ReactiveCommand.Create(Activate);
            OpenBillingManagementCommand = ReactiveCommand.CreateFromTask<Guid?>(OpenBillingManagement);
        }

        private ObservableCollection<ProductViewModel> _subscriptionProducts = [];
        public ObservableCollection<ProductViewModel> SubscriptionProducts => _subscriptionProducts;

        public object SelectedTabViewModel { get => null; set => throw new NotImplementedException(); }

        #region Title Functionality
        public string Title { get => ""; set => throw new NotImplementedException(); }
        #endregion Title Functionality

        public override async Task InitialiseAsync()
        {
            var subscriptionProducts = await _subscriptionService.GetSubscriptionProductsAsync();

            if (_disposed)
                return;

            // The projection is lazy, so the product view models are only created when AddRange
            // enumerates it, after the old ones are disposed.
            var productViewModels = subscriptionProducts.Select(sp => new ProductViewModel(sp, _translationSource));

            // Clearing first lets InitialiseAsync run again after a successful purchase and
            // replace the list instead of appending duplicates.
            DisposeProducts();

            _subscriptionProducts.AddRange(productViewModels);
        }

        /// <summary>
        /// Each product view model is disposed before removal, since the collection owns them.
        /// </summary>
        private void DisposeProducts()
        {
            foreach (var product in _subscriptionProducts)
            {
                product.Dispose();
            }

            _subscriptionProducts.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Set before the products are disposed, so an InitialiseAsync call still awaiting
                // its fetch returns instead of refilling the cleared list.
                _disposed = true;
                DisposeProducts();
            }

            base.Dispose(disposing);
        }

        #region Commands
        public ReactiveCommand<Unit, Unit> CloseCommand { get; }
        public void Close()
        {
            var mainWindow = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            mainWindow?.Close();
        }

        public ReactiveCommand<Unit, Unit> ActivateCommand { get; }
        public void Activate()
        {
        }

        public ReactiveCommand<Guid, Unit> PurchasePlanCommand { get; }

        public async Task PurchasePlan(Guid productId)
        {
            // Every exception, including one from a dialog handler or from a nested retry, is
            // logged and shown as a notification instead of faulting the command.
            try
            {
                // The id must match a product that is already loaded; an unknown id stops here
                // before any login check or checkout.
                var productVm = SubscriptionProducts.FirstOrDefault(sp => sp.ProductId == productId);

                if (productVm == null)
                {
                    var ex = new NullReferenceException(_translationSource["SubscriptionProductNull"]);
                    _logger.LogError(ex, "Subscription product was null");
                    await Notifier.NotifyGenericErrors(_translationSource, ex);
                    return;
                }

                // Must be logged in
                if (!_userSessionContext.IsLoggedIn || _userSessionContext.CurrentUser == null)
                {
                    var ex = new Exception(_translationSource["MustBeLoggedIn"]);
                    _logger.LogError(ex, "Must be logged in to subscribe");
                    await Notifier.NotifyGenericErrors(_translationSource, ex);
                    return;
                }

                // Disposed when the method returns, which is after the checkout task has been
                // awaited.
                using var timeout = new CancellationTokenSource();

                var dialogVm = new CheckoutProgressDialogViewModel { Message = "", IsBusy = true };
                // Progress reports are moved onto the main-thread scheduler before the dialog
                // message is updated; a blank stage leaves the previous message, and any other
                // stage is used as a translation key.
                var progress = new Progress<ProgressReportModel>(u =>
                {
                    SequencerExtensions.Schedule(RxSchedulers.MainThreadScheduler, () =>
                    {
                        if (!string.IsNullOrWhiteSpace(u.CurrentStage))
                        {
                            dialogVm.Message = _translationSource[u.CurrentStage];
                        }
                    });
                });

                // Started here and not awaited, so the checkout runs while the dialog below is
                // open.
                var checkoutTask = _subscriptionService.SubscribeAsync(productId, _userSessionContext.CurrentUser.Id, progress, timeout.Token);

                await Interactions.Interactions.ShowCheckoutProgressDialog.Handle(new CheckoutProgressDialogParamsModel(_translationSource, _translationSource["ContinueInBrowserTitle"], dialogVm, timeout, checkoutTask));

                // Awaited only after the dialog closes; if the checkout has already finished, its
                // stored result is returned at once.
                var result = await checkoutTask;

                if (result.IsSuccess)
                {
                    // A product that offers a trial gets the trial message; any other product gets
                    // the purchase message.
                    var notificationKey = productVm.TrialAvailable ? "TrialSetUpSuccess" : "PurchaseSuccess";
                    await Notifier.NotifySuccess(_translationSource, notificationKey);
                    await InitialiseAsync();
                    await ActivateCommand.Execute();
                }
                else
                {
                    // Only the first checkout error decides the reaction; results without one fall
                    // through to the generic notification below.
                    var checkoutError = result.Errors.OfType<CheckoutErrorResult>().FirstOrDefault();

                    if (checkoutError is not null)
                    {
                        switch(checkoutError.Status)
                        {
                            // A cancelled checkout ends silently, with no dialog and no retry.
                            case CheckoutReturnStatus.Cancelled:
                                break;
                            case CheckoutReturnStatus.Timeout:
                                var dialogParams = new ContentDialogParamsModel<string>(_translationSource, _translationSource["Error"], _translationSource["PurchaseNotComplete"], true, false, FAContentDialogButton.Primary, _translationSource["TryAgain"], null, _translationSource["Close"]);
                                var res = await Interactions.Interactions.ShowContentDialog.Handle(dialogParams);
                                // Try Again calls PurchasePlan again, so the product lookup and
                                // login check run again, and each retry nests one more call inside
                                // this one.
                                if (res == FAContentDialogResult.Primary)
                                    await PurchasePlan(productId);
                                break;
                            case CheckoutReturnStatus.Error:
                            // Any status without its own case gets the same retry dialog as a
                            // failed checkout.
                            default:
                                var unknownErrorDialogParams = new ContentDialogParamsModel<string>(_translationSource, _translationSource["Error"], _translationSource["UnknownErrorOccurred"], true, false, FAContentDialogButton.Primary, _translationSource["TryAgain"], null, _translationSource["Close"]);
                                var unknownErrorRes = await Interactions.Interactions.ShowContentDialog.Handle(unknownErrorDialogParams);
                                if (unknownErrorRes == FAContentDialogResult.Primary)
                                    await PurchasePlan(productId);
                                break;
                        }
                    }
                    else
                    {
                        // The error keys are joined, so keys A and B give the message "A, B"; an
                        // empty error list uses the translated unknown-error text instead.
                        var ex = new Exception(result.Errors.Any() ? string.Join(", ", result.Errors.Select(e => e.ErrorKey)) : _translationSource["UnknownErrorOccurred"]);
                        _logger.LogError(ex, "Subscription flow failed.");
                        await Notifier.NotifyGenericErrors(_translationSource, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An unknown error occurred.");
                await Notifier.NotifyGenericErrors(_translationSource, ex);
            }
        }

        public ReactiveCommand<Guid?, Unit> OpenBillingManagementCommand { get; }

        public async Task OpenBillingManagement(Guid? currentEntitlementId)
        {
            // With no entitlement id there is nothing to manage, so the call does nothing.
            if (currentEntitlementId == null)
                return;

            var result = await _billingManagementService.GetManageLinkAsync(currentEntitlementId.Value);

            // A blank link counts as a failure, the same as a failed result.
            if (result.IsFailure || string.IsNullOrWhiteSpace(result.Data))
            {
                var ex = new Exception(result.Errors.Any() ? string.Join(", ", result.Errors.Select(e => e.ErrorKey)) : _translationSource["UnknownErrorOccurred"]);
                _logger.LogError(ex, "Unable to get billing management link.");
                await Notifier.NotifyGenericErrors(_translationSource, ex);
                return;
            }

            var link = result.Data;

            if (!Infrastructure.Helpers.LinkHelper.TryOpenLink(link))
            {
                // The link is included in both the message and the log entry, so the user can open
                // it by hand.
                var ex = new Exception(_translationSource.GetStringWithLiteralArguments("UnableToOpenLink", link));
                _logger.LogError(ex, "Unable to open link {link}", link);
                await Notifier.NotifyGenericErrors(_translationSource, ex);
            }
        }
        #endregion Commands
    }
}
