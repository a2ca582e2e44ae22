/*
 * License contract: GetLicenseAsync needs the internal user id, RefreshLicenseAsync does not; both
 * take an optional organization id and return a ServiceResult.
 */
using rallezo.Services.License.Models;
using rallezo.Services.Results;
using System;
using System.Threading.Tasks;

namespace rallezo.Services.License;

public interface ILicenseService
{
    Task<ServiceResult<LicenseTokenModel>> GetLicenseAsync(string accessToken, Guid internalUserId, Guid? organizationId = null);
    Task<ServiceResult<LicenseTokenModel>> RefreshLicenseAsync(string accessToken, Guid? organizationId = null);
}
