/*
 * Gets a store purchase-key ticket and links store subscriptions to the account; linking returns
 * the list of linked entitlements.
 */
using Refit;

namespace rallezo.Services.Subscription;

public interface IMicrosoftStoreApi
{
	/// <summary>
	/// This POST has no body, so only the Authorization header and the cancellation token are sent.
	/// </summary>
	[Post("/api/microsoft_store/purchase-key-ticket")]
	Task<ApiResponse<PurchaseKeyTicketModel>> GetPurchaseKeyTicketAsync(
		[Header("Authorization")] string? authorization,
		CancellationToken ct);

	[Post("/api/microsoft_store/subscriptions/link")]
	Task<ApiResponse<List<LinkedEntitlementModel>>> LinkAsync(
		[Header("Authorization")] string? authorization,
		[Body(BodySerializationMethod.Serialized)] LinkSubscriptionsRequest request,
		CancellationToken ct);
}
