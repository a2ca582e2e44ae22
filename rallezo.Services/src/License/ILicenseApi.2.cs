/*
 * Refit client for license refresh: the Authorization string is sent verbatim as the header value,
 * and ApiResponse leaves status checks to the caller.
 */
using rallezo.Services.License.Models;
using Refit;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.License;

public interface ILicenseApi
{
    [Post("/api/license/refresh")]
    Task<ApiResponse<LicenseTokenModel?>> RefreshAsync(
        [Header("Authorization")] string authorization,
        [Body] LicenseRefreshRequest request,
        CancellationToken cancellationToken = default);
}
