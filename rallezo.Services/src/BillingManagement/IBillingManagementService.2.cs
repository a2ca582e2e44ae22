/*
 * Returns a billing management link for one entitlement as a ServiceResult string.
 */
using rallezo.Services.Results;
using System;
using System.Threading.Tasks;

namespace rallezo.Services.BillingManagement;

public interface IBillingManagementService
{
    Task<ServiceResult<string>> GetManageLinkAsync(Guid entitlementId);
}
