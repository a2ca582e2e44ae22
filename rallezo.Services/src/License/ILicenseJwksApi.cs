/*
 * Fetches licence signing keys as raw, unparsed JSON text through Refit.
 */
using Refit;

namespace rallezo.Services.License;

public interface ILicenseJwksApi
{
    [Get("/api/.well-known/jwks.json")]
    Task<ApiResponse<string>> GetJwksJsonAsync(CancellationToken ct);
}
