/*
 * Fetches a licence token for this device from the server and stores it with its expiry. It then
 * makes sure signing keys are stored for offline checks. When the call throws, gets no answer, or
 * hits a server error, it returns the stored token if that hasn't expired, marked as offline. An
 * unauthorized or forbidden answer clears the stored token, and other failures become error
 * results.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using rallezo.Services.Extensions;
using rallezo.Services.Helpers;
using rallezo.Services.License.Models;
using rallezo.Services.Results;
using Refit;

namespace rallezo.Services.License;

public sealed class LicenseService(
    ILicenseApi api,
    ILicenseTokenStore licenseTokenStore,
    ILicenseJwtValidationService licenseJwtValidationService,
    IDeviceIdStore deviceIdStore,
    ILogger<ILicenseService> logger) : ILicenseService
{
    private ILogger<ILicenseService> _logger = logger;

    /// <summary>
    /// internalUserId plays no part in the request.
    /// </summary>
    public async Task<ServiceResult<LicenseTokenModel?>> GetLicenseAsync(string accessToken, Guid internalUserId, Guid? organizationId = null) =>
        await RefreshLicenseAsync(accessToken, organizationId);

    public async Task<ServiceResult<LicenseTokenModel?>> RefreshLicenseAsync(string accessToken, Guid? organizationId = null)
    {
        var deviceId = await deviceIdStore.GetOrCreateAsync();
        // The request carries the device id, machine name, platform string, app version and
        // optional organization.
        var req = new LicenseRefreshRequest(deviceId, GetDeviceName(), GetPlatform(), ApplicationVersionHelper.GetFormattedVersionNumber(), organizationId);

        ApiResponse<LicenseTokenModel> resp;
        try
        {
            resp = await api.RefreshAsync("Bearer " + accessToken, req);
        }
        catch (Exception ex)
        {
            // Any exception from the call tries the stored token first. The error is logged and
            // returned only when no unexpired token is stored.
            var offline = await TryGetOfflineLicenseAsync();
            if (offline is not null)
            {
                return ServiceResult<LicenseTokenModel?>.Ok(offline);
            }

            _logger.LogError(ex, "Failed to refresh license");
            return ServiceResult<LicenseTokenModel?>.Error("ErrorOccurredWithMessage", new[] { ex.Message });
        }

        if (resp.IsSuccessStatusCode && resp.Content != null)
        {
            try
            {
                // The token is saved before the keys are cached, so a key-cache failure still
                // leaves the new token stored. Either failure is logged, and the fresh token is
                // returned anyway.
                await licenseTokenStore.SaveAsync(resp.Content.Token, resp.Content.ExpiresUtc);
                await licenseJwtValidationService.EnsureJwksCachedAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist license to storage");
            }
            
            return ServiceResult<LicenseTokenModel?>.Ok(resp.Content!);
        }

        // A rejected access token removes the stored licence. Because 401 and 403 are below 500,
        // this path ends in an error result.
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            try
            {
                await licenseTokenStore.ClearAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear license to storage");
            }
        }
        
        // Only a missing answer or a 5xx status falls back to the stored token. Other 4xx statuses
        // go straight to the error.
        if (resp.GotNoAnswer() || resp.StatusCode >= HttpStatusCode.InternalServerError)
        {
            var offline = await TryGetOfflineLicenseAsync();
            if (offline is not null)
            {
                return ServiceResult<LicenseTokenModel?>.Ok(offline);
            }
        }

        var err = resp.Error.ToErrorResult();
        _logger.LogError(err);
        return ServiceResult<LicenseTokenModel?>.Error(err);
    }

    private async Task<LicenseTokenModel?> TryGetOfflineLicenseAsync()
    {
        var stored = await licenseTokenStore.TryLoadAsync();
        if (stored is null)
        {
            return null;
        }

        var (jwt, expiresUtc) = stored.Value;
        // A token whose expiry equals the current time already counts as expired.
        if (DateTime.UtcNow >= expiresUtc)
        {
            return null;
        }

        // IsOffline tells callers this token came from storage, not from the server.
        return new LicenseTokenModel(jwt, expiresUtc)
        {
            IsOffline = true
        };
    }

    private static string GetDeviceName() => Environment.MachineName;

    private static string GetPlatform()
    {
        // Any other OS is reported as "unknown".
        var baseOs = OperatingSystem.IsWindows() ? "Windows" :
            OperatingSystem.IsMacOS() ? "MacOS" :
            OperatingSystem.IsLinux() ? "Linux" : "unknown";

        // For example, "Windows | <OS description> | X64".
        return $"{baseOs} | {System.Runtime.InteropServices.RuntimeInformation.OSDescription} | {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}";
    }

    private static string? Truncate(string? value, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        return value.Length <= maxLen ? value : value[..maxLen];
    }
}
