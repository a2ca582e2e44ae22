/*
 * Gets a manage-billing link for an entitlement id, returned as a string result.
 */
using rallezo.Services.Results;
using System;
using System.Threading.Tasks;

namespace rallezo.Services.BillingManagement
{
    public interface IBillingManagementService
    {
        Task<ServiceResult<string>> GetManageLinkAsync(Guid entitlementId);
    }
}
