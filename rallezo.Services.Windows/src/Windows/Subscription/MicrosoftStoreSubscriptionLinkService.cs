/*
 * Links Microsoft Store subscription purchases to the app's internal user. TryLinkAsync gets a
 * purchase-key service ticket through IMicrosoftStoreApi with the caller's bearer token. It
 * exchanges that ticket with the Store for a customer purchase ID tied to the internal user ID. It
 * then sends that ID back through LinkAsync, which returns the linked entitlements. The HTTP
 * failures it checks and the Store step's failures become error results carrying a code.
 */
using Microsoft.Extensions.Logging;
using rallezo.Services.CrossPlatform;
using rallezo.Services.Results;
using rallezo.Services.Subscription;
using System.Net;
using Windows.Services.Store;
using WinRT;

namespace rallezo.Services.Windows.Subscription;

public sealed class MicrosoftStoreSubscriptionLinkService(
    IMicrosoftStoreApi microsoftStoreApi,
    ICrossPlatformService crossPlatformService,
    ILogger<IMicrosoftStoreSubscriptionLinkService> logger) : IMicrosoftStoreSubscriptionLinkService
{
    public async System.Threading.Tasks.Task<ServiceResult<List<LinkedEntitlementModel>>> TryLinkAsync(
        string accessToken,
        Guid internalUserId)
    {
        // Outside a packaged Windows app nothing is linked, and an empty success is returned
        // before any network call.
        if (!OperatingSystem.IsWindows() || !crossPlatformService.IsPackagedWindowsApp())
        {
            return ServiceResult<List<LinkedEntitlementModel>>.Ok([]);
        }

        var ticketResp = await microsoftStoreApi.GetPurchaseKeyTicketAsync("Bearer " + accessToken);

        // A failed status or empty body stops here, with the numeric HTTP status as the error
        // detail.
        if (!ticketResp.IsSuccessStatusCode || ticketResp.Content is null)
        {
            return ServiceResult<List<LinkedEntitlementModel>>
                .Error("AcquiringPurchaseKeyTickedFailed", ((int)ticketResp.StatusCode).ToString());
        }

        // The internal user ID string is passed as the publisher user ID for the Store's purchase
        // ID request.
        var b2bKeyRes = await GetB2BKeyAsync(ticketResp.Content.ServiceTicket, internalUserId.ToString());

        if (b2bKeyRes.IsFailure)
        {
            return ServiceResult<List<LinkedEntitlementModel>>
                .Error(b2bKeyRes.Errors);
        }

        var transferResp = await microsoftStoreApi.LinkAsync(
            "Bearer " + accessToken,
            new LinkSubscriptionsRequest(b2bKeyRes.Data!));

        if (transferResp.IsSuccessStatusCode && transferResp.Content is not null)
        {
            return ServiceResult<List<LinkedEntitlementModel>>.Ok(transferResp.Content);
        }

        // HTTP 409 maps to its own already-linked error. Any other failure, including a success
        // with an empty body, reports the status code.
        if (transferResp.StatusCode == HttpStatusCode.Conflict)
        {
            return ServiceResult<List<LinkedEntitlementModel>>
                .Error("StoreSubscriptionAlreadyLinked");
        }

        return ServiceResult<List<LinkedEntitlementModel>>
            .Error("SubscriptionLinkingFailed", ((int)transferResp.StatusCode).ToString());
    }

    public async System.Threading.Tasks.Task<ServiceResult<string>> GetB2BKeyAsync(string serviceTicket, string publisherUserId)
    {
        try
        {
            // Any exception from the Store calls is caught and its message returned as an error. A
            // blank purchase ID is also an error.
            var storeContext = StoreContext.GetDefault();
            var purchaseId = await storeContext.GetCustomerPurchaseIdAsync(serviceTicket, publisherUserId);

            if (string.IsNullOrWhiteSpace(purchaseId))
            {
                return ServiceResult<string>.Error("B2BKeyMissing");
            }

            return ServiceResult<string>.Ok(purchaseId);
        }
        catch (Exception ex)
        {
            return ServiceResult<string>.Error("ErrorOccurredWithMessage", ex.Message);
        }
    }
}
