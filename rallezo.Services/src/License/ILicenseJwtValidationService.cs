/*
 * JWT checks: offline gives a bool, online an OnlineLicenseCheck; key-set caching is a separate
 * call.
 */
using System.Threading.Tasks;

namespace rallezo.Services.License;

public interface ILicenseJwtValidationService
{
    Task EnsureJwksCachedAsync();
    Task<bool> ValidateOfflineAsync(string jwt);
    Task<OnlineLicenseCheck> ValidateOnlineAsync(string jwt);
}
