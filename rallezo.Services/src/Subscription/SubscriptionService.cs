/*
 * Lists purchasable subscription products and drives a browser checkout through to a granted
 * license. Both public methods first obtain an access token and the local country and currency,
 * then call the remote API through Refit clients. SubscribeAsync creates a transaction and starts
 * LoopbackCheckoutListener. It then opens the checkout page with the loopback return address
 * appended. After a successful redirect it polls the license service for up to two minutes. Token,
 * API and browser failures come back as empty lists or ServiceResult errors keyed by strings.
 */
using Microsoft.Extensions.Logging;
using rallezo.Infrastructure.Helpers;
using rallezo.Services.Auth;
using rallezo.Services.Extensions;
using rallezo.Services.Helpers;
using rallezo.Services.License;
using rallezo.Services.Progress.Models;
using rallezo.Services.Results;
using rallezo.Services.Subscription.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.Subscription;

public class SubscriptionService : ISubscriptionService
{
    private readonly ILogger<SubscriptionService> _logger;
    private readonly IAuthService _authService;
    private readonly IProductsApi _productsApi;
    private readonly IPaddleCheckoutApi _paddleCheckoutApi;
    private readonly ILicenseService _licenseService;

    public SubscriptionService(
        ILogger<SubscriptionService> logger,
        IAuthService authService,
        IProductsApi productsApi,
        IPaddleCheckoutApi paddleCheckoutApi,
        ILicenseService licenseService)
    {
        _logger = logger;
        _authService = authService;
        _productsApi = productsApi;
        _paddleCheckoutApi = paddleCheckoutApi;
        _licenseService = licenseService;
    }

    public async Task<IEnumerable<IProductModel>> GetSubscriptionProductsAsync()
    {
        // Without a usable token the method returns an empty list without logging anything.
        var tokenResult = await _authService.GetAccessTokenWithMicrosoftAsync();
        if (tokenResult.IsFailure || string.IsNullOrWhiteSpace(tokenResult.Data))
        {
            return Enumerable.Empty<IProductModel>();
        }

        // Country and currency come from the local locale, so the server prices products for them.
        var (country, currency) = LocaleHelper.GetCountryAndCurrency();

        Refit.ApiResponse<List<ProductForPurchaseModel>> resp;
        try
        {
            // The fourth argument is passed as null and the cancellation token as default, so this
            // request cannot be cancelled.
            resp = await _productsApi.GetProductsAsync(
                $"Bearer {tokenResult.Data}",
                currency,
                country,
                null!,
                default);
        }
        catch (Exception ex)
        {
            // Transport exceptions are logged and swallowed. The caller gets the same empty list
            // as when there are no products.
            _logger.LogError(ex, "Failed to fetch products");
            return Enumerable.Empty<IProductModel>();
        }

        if (!resp.IsSuccessStatusCode || resp.Content is null)
        {
            var err = resp.Error.ToErrorResult();
            _logger.LogError(err);
            return Enumerable.Empty<IProductModel>();
        }

        // ToList builds the wrappers once, so repeated enumeration does not create new
        // ApiProductModel instances.
        return resp.Content
            .Select((ProductForPurchaseModel dto) => (IProductModel)new ApiProductModel(dto))
            .ToList();
    }

    public async Task<ServiceResult<SubscribeResult>> SubscribeAsync(
        Guid productId,
        Guid userId,
        IProgress<ProgressReportModel> progress,
        CancellationToken cancellationToken = default)
    {
        // One report instance is reused and its stage key changed before each report. A null
        // progress simply skips reporting.
        var progressReport = new ProgressReportModel { CurrentStage = "CheckoutStarting" };
        progress?.Report(progressReport);
        // Task.Yield makes the rest of the method continue asynchronously, so the caller gets
        // control back right after the first report.
        await Task.Yield();

        var tokenRes = await _authService.GetAccessTokenWithMicrosoftAsync();
        if (tokenRes.IsFailure || string.IsNullOrWhiteSpace(tokenRes.Data))
        {
            _logger.LogError("Failed to get access token");
            // The auth service's own errors are passed through unchanged.
            return ServiceResult<SubscribeResult>.Error(tokenRes.Errors);
        }

        var token = tokenRes.Data;

        var (country, currency) = LocaleHelper.GetCountryAndCurrency();

        progressReport.CurrentStage = "CreatingTransaction";
        progress?.Report(progressReport);
        await Task.Yield();

        Refit.ApiResponse<CreatePaddleTransactionModel> transactionResponse;
        try
        {
            transactionResponse = await _paddleCheckoutApi.CreateTransactionAsync(
                $"Bearer {token}",
                new CreatePaddleTransactionRequest(productId, currency, country, null!),
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create checkout");
            // Any exception while creating the transaction becomes the fixed key
            // "CheckOutCreationFailed".
            return ServiceResult<SubscribeResult>.Error("CheckOutCreationFailed");
        }

        if (!transactionResponse.IsSuccessStatusCode || transactionResponse.Content is null)
        {
            var errorResult = transactionResponse.Error.ToErrorResult();
            _logger.LogError(errorResult);
            return ServiceResult<SubscribeResult>.Error(errorResult);
        }

        var txnId = transactionResponse.Content.TransactionId;
        var checkoutUrlFromServer = transactionResponse.Content.CheckoutUrl;

        progressReport.CurrentStage = "OpeningBrowser";
        progress?.Report(progressReport);
        await Task.Yield();

        // The port is chosen first so that the return base can be embedded in the checkout URL.
        var port = LoopbackCheckoutListener.GetAvailablePort();
        var returnBase = $"http://127.0.0.1:{port}";

        // Started before the browser opens. WaitForReturnAsync starts its listener synchronously,
        // so the loopback server is already accepting when the checkout page can redirect.
        // Cancelling this token ends the wait with a Cancelled result.
        var waitTask = LoopbackCheckoutListener.WaitForReturnAsync(port, cancellationToken);

        // AppendQuery parses the server's checkout URL as an absolute URI, so a relative or
        // malformed value throws here.
        var url = AppendQuery(checkoutUrlFromServer!, "returnBase", returnBase);

        if (!LinkHelper.TryOpenLink(url))
        {
            _logger.LogError("Failed to open checkout");
            return ServiceResult<SubscribeResult>.Error("CheckOutOpenFailed");
        }

        progressReport.CurrentStage = "WaitingForCheckout";
        progress?.Report(progressReport);
        await Task.Yield();

        // The listener has no timeout of its own. Only the redirect or the cancellation token ends
        // this wait.
        var callback = await waitTask;

        // The default arm covers Success. That key is used only by the entitlement-pending error
        // at the end.
        string errKey = callback.Status switch
        {
            CheckoutReturnStatus.Cancelled => "CheckOutCancelled",
            CheckoutReturnStatus.Timeout => "CheckOutTimeOut",
            CheckoutReturnStatus.Error => "CheckOutFailed",
            _ => "PurchaseSuccess"
        };

        if (callback.Status != CheckoutReturnStatus.Success)
        {
            // Prefers the transaction id from the redirect and falls back to the one the server
            // returned.
            return ServiceResult<SubscribeResult>.Error(
                new CheckoutErrorResult(
                    errKey,
                    callback.Status,
                    callback.TransactionId ?? txnId,
                    callback.ErrorReason)
                );
        }

        progressReport.CurrentStage = "VerifyingPurchase";
        progress?.Report(progressReport);
        await Task.Yield();

        // Polls about every 3 seconds for 2 minutes, or roughly 40 attempts, fewer when license
        // calls are slow. Cancelling during Task.Delay throws OperationCanceledException out of
        // this method.
        var deadline = DateTime.UtcNow.AddMinutes(2);
        while (DateTime.UtcNow < deadline)
        {
            var lic = await _licenseService.GetLicenseAsync(token, userId);
            if (lic.IsSuccess)
            {
                return ServiceResult<SubscribeResult>.Ok(
                    new SubscribeResult(CheckoutReturnStatus.Success, txnId, null));
            }

            await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken);
        }

        // The deadline passed without a license. The error keeps the success status and the
        // "PurchaseSuccess" key, with reason "EntitlementPending".
        _logger.LogError("Failed to load entitlements");
        return ServiceResult<SubscribeResult>.Error(
            new CheckoutErrorResult(
                errKey,
                callback.Status,
                callback.TransactionId ?? txnId,
                "EntitlementPending")
            );
    }

    /// <summary>
    /// ParseQueryString decodes the existing query, and the indexer replaces any earlier value for
    /// the same key. ToString then re-encodes the whole query, so the loopback address's colons and
    /// slashes become percent escapes. UriBuilder keeps the scheme, host, port and path, and swaps
    /// only the query.
    /// </summary>
    private static string AppendQuery(string url, string key, string value)
    {
        var uri = new Uri(url);
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        query[key] = value;

        var builder = new UriBuilder(uri)
        {
            Query = query.ToString() ?? ""
        };

        return builder.ToString();
    }
}
