/*
 * Asks the backend for a billing-management link by posting the request as a serialized body.
 */
using rallezo.Services.BillingManagement.Models;
using Refit;

namespace rallezo.Services.BillingManagement;

public interface IBillingManagementApi
{
	[Post("/api/billing_management/link")]
	Task<ApiResponse<ManageBillingLinkModel>> CreateManageLinkAsync(
		[Header("Authorization")] string? authorization,
		[Body(BodySerializationMethod.Serialized)] ManageBillingLinkRequest request,
		CancellationToken ct);
}
