/*
 * Refit client that posts a billing-link request with the caller's Authorization header.
 */
using rallezo.Services.BillingManagement.Models;
using Refit;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.BillingManagement;

public interface IBillingManagementApi
{
    /// <summary>
    /// Returning ApiResponse lets callers read a failed HTTP status without catching an exception.
    /// </summary>
    [Post("/api/billing_management/link")]
    Task<ApiResponse<ManageBillingLinkModel>> CreateManageLinkAsync(
        [Header("Authorization")] string authorization, [Body] ManageBillingLinkRequest request, CancellationToken ct = default);
}
