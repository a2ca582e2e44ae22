/*
 * Wraps store linking in ServiceResult values. GetB2BKeyAsync turns a service ticket and publisher
 * user id into a key string, and TryLinkAsync links entitlements for an access token and internal
 * user id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using rallezo.Services.Results;
using rallezo.Services.Subscription.Models;

namespace rallezo.Services.Subscription;

public interface IMicrosoftStoreSubscriptionLinkService
{
    Task<ServiceResult<string>> GetB2BKeyAsync(string serviceTicket, string publisherUserId);
    Task<ServiceResult<List<LinkedEntitlementModel>>> TryLinkAsync(
        string accessToken,
        Guid internalUserId);
}
