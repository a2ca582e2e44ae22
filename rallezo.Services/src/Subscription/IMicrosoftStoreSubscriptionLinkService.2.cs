/*
 * Service over the Microsoft Store linking flow, returning ServiceResult wrappers instead of raw
 * HTTP responses.
 */
using rallezo.Services.Results;
using rallezo.Services.Subscription.Models;

namespace rallezo.Services.Subscription;

public interface IMicrosoftStoreSubscriptionLinkService
{
    Task<ServiceResult<string>> GetB2BKeyAsync(string serviceTicket, string publisherUserId);

    Task<ServiceResult<List<LinkedEntitlementModel>>> TryLinkAsync(string accessToken, Guid internalUserId);
}
