/*
 * Refit client fetching the JSON Web Key Set as raw text, wrapped in ApiResponse.
 */
using Refit;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.License;

public interface ILicenseJwksApi
{
    [Get("/api/.well-known/jwks.json")]
    Task<ApiResponse<string>> GetJwksJsonAsync(CancellationToken ct = default);
}
