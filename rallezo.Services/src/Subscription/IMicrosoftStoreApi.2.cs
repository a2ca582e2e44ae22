/*
 * Refit client for two store POST endpoints: one gets a purchase key ticket, and the other links
 * subscriptions and returns linked entitlements. Each call sends the given Authorization header
 * and returns an ApiResponse holding status and content.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.Subscription.Models;
using Refit;

namespace rallezo.Services.Subscription;

public interface IMicrosoftStoreApi
{
    [Post("/api/microsoft_store/purchase-key-ticket")]
    Task<ApiResponse<PurchaseKeyTicketModel>> GetPurchaseKeyTicketAsync(
        [Header("Authorization")] string authorization,
        CancellationToken ct = default);

    [Post("/api/microsoft_store/subscriptions/link")]
    Task<ApiResponse<List<LinkedEntitlementModel>>> LinkAsync(
        [Header("Authorization")] string authorization,
        [Body] LinkSubscriptionsRequest request,
        CancellationToken ct = default);
}
