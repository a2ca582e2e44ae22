/*
 * Refit client for the backend's Microsoft Store endpoints. Each call sends the caller-supplied
 * Authorization header value as given.
 */
using rallezo.Services.Subscription.Models;
using Refit;

namespace rallezo.Services.Subscription;

public interface IMicrosoftStoreApi
{
    [Post("/api/microsoft_store/purchase-key-ticket")]
    Task<ApiResponse<PurchaseKeyTicketModel>> GetPurchaseKeyTicketAsync(
        [Header("Authorization")] string authorization,
        CancellationToken ct = default);

    /// <summary>
    /// On success this returns the linked entitlements, and the ApiResponse wrapper exposes the
    /// status without throwing.
    /// </summary>
    [Post("/api/microsoft_store/subscriptions/link")]
    Task<ApiResponse<List<LinkedEntitlementModel>>> LinkAsync(
        [Header("Authorization")] string authorization,
        [Body] LinkSubscriptionsRequest request,
        CancellationToken ct = default);
}
