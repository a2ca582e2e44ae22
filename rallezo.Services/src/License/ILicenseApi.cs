/*
 * Posts a licence refresh request and receives a licence token model wrapped in an ApiResponse, so
 * callers must check its status.
 */
using rallezo.Services.License.Models;
using Refit;

namespace rallezo.Services.License;

public interface ILicenseApi
{
    [Post("/api/license/refresh")]
    Task<ApiResponse<LicenseTokenModel>> RefreshAsync(
        [Header("Authorization")] string? authorization,
        [Body(BodySerializationMethod.Serialized)] LicenseRefreshRequest request,
        CancellationToken cancellationToken);
}
