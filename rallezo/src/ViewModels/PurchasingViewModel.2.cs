/*
 * Lists subscription products and runs the purchase and billing-management flows for a purchasing
 * tab. InitialiseAsync loads product DTOs from the subscription service and refills the bound
 * product collection. PurchasePlan checks that the product exists and that a user is logged in,
 * then starts the subscription while a progress dialog reports each stage. It then branches on the
 * result: a success notice and reload, a silent return, a retry dialog, or a generic error.
 * OpenBillingManagement asks the billing service for a management link and opens it, and each
 * failure path is logged and shown to the user through Notifier.
 */
using Avalonia;
using DynamicData;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.Logging;
using rallezo.Attributes;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.BillingManagement;
using rallezo.Services.Progress.Models;
using rallezo.Services.Results;
using rallezo.Services.Subscription;
using rallezo.Services.User;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.Navigation;
using rallezo.ViewModels.Purchasing;
using Projektanker.Icons.Avalonia;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.ViewModels;

public class PurchasingViewModel : TabViewModelBase, INavigationViewModelBase
{
    private readonly ISubscriptionService _subscriptionService;
    private readonly ILogger<PurchasingViewModel> _logger;
    private readonly IBillingManagementService _billingManagementService;
    private readonly IUserSessionContext _userSessionContext;
    /// <summary>
    /// Created empty and never reassigned, only cleared and refilled, so views bound to
    /// SubscriptionProducts keep the same collection instance.
    /// </summary>
    private ObservableCollection<ProductViewModel> _subscriptionProducts = [];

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

        // Each command wraps the public method of the same name; the Guid and Guid? commands pass
        // their parameter straight through.
        CloseCommand = ReactiveCommand.Create(Close);
        PurchasePlanCommand = ReactiveCommand.CreateFromTask<Guid>(PurchasePlan);
        ActivateCommand = ReactiveCommand.Create(Activate);
        OpenBillingManagementCommand = ReactiveCommand.CreateFromTask<Guid?>(OpenBillingManagement);
    }

    public ObservableCollection<ProductViewModel> SubscriptionProducts { get => _subscriptionProducts; }

    public object? SelectedTabViewModel { get => null; set => throw new NotImplementedException(); }

    public string Title { get => ""; set => throw new NotImplementedException(); }

    public override async Task InitialiseAsync()
    {
        // Select is lazy, so the ProductViewModel instances are only built when AddRange
        // enumerates them, after the Clear below.
        var dtos = await _subscriptionService.GetSubscriptionProductsAsync();
        var products = dtos.Select(sp => new ProductViewModel(sp, _translationSource));

        // Clearing and refilling in place, rather than assigning a new collection, is what lets a
        // reload after a purchase update the bound view.
        _subscriptionProducts.Clear();
        _subscriptionProducts.AddRange(products);
    }

    // Close Command //
    public ReactiveCommand<Unit, Unit> CloseCommand { get; }
    public void Close()
    {
        // Only a classic desktop lifetime exposes MainWindow; under any other lifetime, or with no
        // current application, window is null and nothing is closed.
        var window = (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        window?.Close();
    }

    // Activate Command //
    public ReactiveCommand<Unit, Unit> ActivateCommand { get; }
    public void Activate()
    {
        return;
    }

    // Purchase Plan Command //
    public ReactiveCommand<Guid, Unit> PurchasePlanCommand { get; }
    public async Task PurchasePlan(Guid productId)
    {
        try
        {

            // Looks the id up in the loaded list, so the product must be present from the last
            // InitialiseAsync before it can be bought.
            var product = SubscriptionProducts
                .FirstOrDefault(sp => sp.ProductId == productId);

            if (product is null)
            {
                var ex = new NullReferenceException(_translationSource["SubscriptionProductNull"]);
                _logger.LogError(ex, "Subscription product was null");
                await Notifier.NotifyGenericErrors(_translationSource, ex);
                return;
            }

            // Both checks are needed because CurrentUser.Id is dereferenced when the subscription
            // starts below.
            if (!(_userSessionContext.IsLoggedIn) || _userSessionContext.CurrentUser is null)
            {

                var ex = new Exception(_translationSource["MustBeLoggedIn"]);
                _logger.LogError(ex, "Must be logged in to subscribe");
                await Notifier.NotifyGenericErrors(_translationSource, ex);
                return;
            }


            // Disposing cts at the end of the block covers both the dialog and the awaited
            // subscription, which share its token.
            using (var cts = new CancellationTokenSource())
            {
                // Notify user to continue checkout in system browser //
                var dialogVm = new CheckoutProgressDialogViewModel() { Message = "", IsBusy = true };

                //Start stage and message update loop
                var progress = new Progress<ProgressReportModel>(u =>
                {
                    // UI updates
                    RxApp.MainThreadScheduler.Schedule(() =>
                    {
                        // A blank stage leaves the previous message in place; a non-blank stage is
                        // used as a translation key, not shown as raw text.
                        if (!string.IsNullOrWhiteSpace(u.CurrentStage))
                        {
                            dialogVm.Message = _translationSource[u.CurrentStage];
                        }
                    });
                });

                // The subscription starts before the dialog opens, and the running task and cts
                // are handed to the dialog so both work against the same operation.
                var subscribeTask = _subscriptionService.SubscribeAsync(productId, _userSessionContext.CurrentUser.Id, progress, cts.Token);

                _ = await Interactions.Interactions.ShowCheckoutProgressDialog.Handle(new CheckoutProgressDialogParamsModel(
                    _translationSource,
                    _translationSource["ContinueInBrowserTitle"],
                    dialogVm,
                    cts,
                    subscribeTask
                ));

                // Awaiting the task after the dialog returns yields the result whether the dialog
                // closed before or after the task finished.
                var success = await subscribeTask;

                if (success.IsSuccess)
                {
                    // For example, a product with TrialAvailable true reports "TrialSetUpSuccess"
                    // instead of "PurchaseSuccess".
                    var notifKey = product.TrialAvailable ? "TrialSetUpSuccess" : "PurchaseSuccess";
                    await Notifier.NotifySuccess(_translationSource, notifKey);
                    // Reloads the products so that their state after the purchase is shown, then
                    // runs ActivateCommand.
                    await InitialiseAsync();
                    await ActivateCommand.Execute();
                    return;
                }
                else
                {
                    // If failed check the errors for CheckoutErrorResult and handle

                    var checkoutErrorExceptions = success.Errors.OfType<CheckoutErrorResult>();

                    // Only the first CheckoutErrorResult is examined; any further errors in the
                    // list are ignored on this path.
                    if (checkoutErrorExceptions.FirstOrDefault() is CheckoutErrorResult checkoutException)
                    {
                        switch (checkoutException.Status)
                        {
                            // A cancelled checkout returns without any dialog, log entry or
                            // notification.
                            case Services.Subscription.Models.CheckoutReturnStatus.Cancelled:
                                // Nothing to do here
                                return;

                            case Services.Subscription.Models.CheckoutReturnStatus.Incomplete:
                                var inCompleteDialogParams = new ContentDialogParamsModel<string>(
                                    translationSource: _translationSource,
                                    title: _translationSource["Error"],
                                    content: _translationSource["PurchaseNotComplete"],
                                    cancelButtonText: _translationSource["TryAgain"],
                                    primaryButtonText: _translationSource["Close"]
                                    );
                                var inCompleteResult = await Interactions.Interactions.ShowContentDialog.Handle(inCompleteDialogParams);
                                if (inCompleteResult == ContentDialogResult.Primary)
                                {
                                    // A Primary result reruns the whole flow for the same product
                                    // id, so each retry nests inside this call and its catch
                                    // block.
                                    await PurchasePlan(productId);
                                }
                                break;

                            default:
                                var unknownErrorDialogParams = new ContentDialogParamsModel<string>(translationSource: _translationSource,
                                    title: _translationSource["Error"],
                                    content: _translationSource["UnknownErrorOccurred"],
                                    cancelButtonText: _translationSource["TryAgain"],
                                    primaryButtonText: _translationSource["Close"]
                                    );
                                var unknownErrorResult = await Interactions.Interactions.ShowContentDialog.Handle(unknownErrorDialogParams);
                                if (unknownErrorResult == ContentDialogResult.Primary)
                                {
                                    // As in the Incomplete case, a Primary result reruns
                                    // PurchasePlan recursively for the same product.
                                    await PurchasePlan(productId);
                                }
                                break;
                        }
                    }
                    else
                    {
                        // Error keys are joined into the message, e.g. keys A and B give "A, B";
                        // with no errors the translated unknown-error text is used.
                        var ex = new Exception(success.Errors.Any() ? string.Join(", ", success.Errors.Select(e => e.ErrorKey)) : _translationSource["UnknownErrorOccurred"]);
                        _logger.LogError(ex, "Subscription flow failed.");
                        await Notifier.NotifyGenericErrors(_translationSource, ex);
                    }
                }

            }
        }
        catch (Exception ex)
        {
            // Any exception not handled above, including one thrown by the awaited subscription
            // task, is logged and shown here rather than escaping the command.
            _logger.LogError(ex, "An unknown error occurred.");
            await Notifier.NotifyGenericErrors(_translationSource, ex);
        }
    }

    // Open Billing Management Command //
    public ReactiveCommand<Guid?, Unit> OpenBillingManagementCommand { get; }
    public async Task OpenBillingManagement(Guid? currentEntitlementId)
    {
        // A null entitlement id returns silently, with no log entry or notification.
        if (currentEntitlementId is null)
        {
            return;
        }

        var result = await _billingManagementService.GetManageLinkAsync(currentEntitlementId.Value);

        // A successful result with a blank link counts as a failure, so TryOpenLink is never
        // called with an empty string.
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
            // The translated message is formatted with the link so the user sees which address
            // could not be opened.
            var ex = new Exception(_translationSource.GetString("UnableToOpenLink", link));
            _logger.LogError(ex, "Unable to open link {link}", link);
            await Notifier.NotifyGenericErrors(_translationSource, ex);
        }
    }

}
