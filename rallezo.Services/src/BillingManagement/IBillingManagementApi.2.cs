/*
 * Refit client that posts a billing-link request with a caller-supplied Authorization header,
 * returning the raw ApiResponse so status codes can be inspected.
 */
using rallezo.Services.BillingManagement.Models;
using Refit;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.BillingManagement
{
    public interface IBillingManagementApi
    {
        [Post("/api/billing_management/link")]
        Task<ApiResponse<ManageBillingLinkModel>> CreateManageLinkAsync([Header("Authorization")] string authorization,
            [Body] ManageBillingLinkRequest request, CancellationToken ct = default);
    }
}
