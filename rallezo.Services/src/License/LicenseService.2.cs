/*
 * Obtains a signed license token for this device from a remote license API and keeps a local copy
 * for offline use. GetLicenseAsync first tries to link a store subscription to the user, logging
 * any failure without stopping, and then refreshes. A refresh sends device details; on success the
 * token is stored and the validation keys are cached, while a 401 or 403 clears the stored token.
 * A thrown exception, a 5xx or a zero status falls back to a stored token that has not yet
 * expired.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using rallezo.Services.Extensions;
using rallezo.Services.Helpers;
using rallezo.Services.License.Models;
using rallezo.Services.Subscription;
using rallezo.Services.Results;
using Refit;
using System.Runtime.InteropServices;

namespace rallezo.Services.License;

public sealed class LicenseService(
    ILicenseApi api,
    ILicenseTokenStore licenseTokenStore,
    ILicenseJwtValidationService licenseJwtValidationService,
    IDeviceIdStore deviceIdStore,
    IMicrosoftStoreSubscriptionLinkService storeTransfer,
    ILogger<ILicenseService> logger) : ILicenseService
{
    private readonly ILicenseApi _api = api;
    private readonly ILicenseTokenStore _licenseTokenStore = licenseTokenStore;
    private readonly ILicenseJwtValidationService _licenseJwtValidationService = licenseJwtValidationService;
    private readonly IDeviceIdStore _deviceIdStore = deviceIdStore;
    private readonly IMicrosoftStoreSubscriptionLinkService _storeTransfer = storeTransfer;
    private ILogger<ILicenseService> _logger = logger;

    public async Task<ServiceResult<LicenseTokenModel?>> GetLicenseAsync(string accessToken, Guid internalUserId, Guid? organizationId = null)
    {
        try
        {
            var result = await _storeTransfer.TryLinkAsync(accessToken, internalUserId);
            if(result.IsFailure)
            {
                var error = result.Errors.FirstOrDefault();
                var message = "Failed to transfer microsoft store license.";
                if(error is not null)
                {
                    // The first error's key and its comma-joined parameters are appended to the
                    // log message.
                    message += $"Message {error.ErrorKey}, Parameters {string.Join(',', error.ErrorParameters)}";
                }
                _logger.LogError(message);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to transfer microsoft store license.");
        }
        return await RefreshLicenseAsync(accessToken, organizationId);
    }

    public async Task<ServiceResult<LicenseTokenModel?>> RefreshLicenseAsync(string accessToken, Guid? organizationId = null)
    {
        var deviceId = await _deviceIdStore.GetOrCreateAsync();

        var req = new LicenseRefreshRequest(
            DeviceId: deviceId,
            DeviceName: GetDeviceName(),
            Platform: GetPlatform(),
            AppVersion: ApplicationVersionHelper.GetFormattedVersionNumber(),
            OrganizationId: organizationId
        );

        ApiResponse<LicenseTokenModel?> resp;
        try
        {
            // The access token is sent as a Bearer authorization value; an exception here goes to
            // the offline fallback first, and is logged only when no stored token can be used.
            resp = await _api.RefreshAsync($"Bearer {accessToken}", req);
        }
        catch (Exception ex)
        {
            var offlineLicense = await TryGetOfflineLicenseAsync();
            if (offlineLicense is not null)
            {
                return ServiceResult<LicenseTokenModel?>.Ok(offlineLicense);
            }

            _logger.LogError(ex, "Failed to refresh license");
            return ServiceResult<LicenseTokenModel?>.Error("ErrorOccurredWithMessage", ex.Message);
        }

        if (resp.IsSuccessStatusCode && resp.Content is not null)
        {
            // Failures to store the token or to cache the keys are only logged; the newly issued
            // license is still returned as success.
            try
            {
                await _licenseTokenStore.SaveAsync(resp.Content.Token, resp.Content.ExpiresUtc);
                await _licenseJwtValidationService.EnsureJwksCachedAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to persist license to storage");
            }
            return ServiceResult<LicenseTokenModel?>.Ok(resp.Content);
        }

        // After clearing, a 401 or 403 is neither 5xx nor zero, so it skips the offline fallback
        // and ends as an error.
        if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
        {
            try
            {
                await _licenseTokenStore.ClearAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear license to storage");
            }
        }

        if (resp.StatusCode >= HttpStatusCode.InternalServerError || resp.StatusCode == 0)
        {
            var offlineLicense = await TryGetOfflineLicenseAsync();
            if (offlineLicense is not null)
            {
                return ServiceResult<LicenseTokenModel?>.Ok(offlineLicense);
            }
        }

        // Any other status, or a server error with no usable stored token, is converted from the
        // response error and returned as a failure.
        var errorResult = resp.Error.ToErrorResult();
        _logger.LogError(errorResult);
        return ServiceResult<LicenseTokenModel?>.Error(errorResult);
    }

    /// <summary>
    /// Returns the stored token only while its expiry is still in the future in UTC; a missing
    /// entry, or an expiry equal to or before now, gives null.
    /// </summary>
    private async Task<LicenseTokenModel?> TryGetOfflineLicenseAsync()
    {
        var stored = await _licenseTokenStore.TryLoadAsync();
        if (stored is null)
        {
            return null;
        }

        var (jwt, expiresUtc) = stored.Value;
        if (DateTime.UtcNow >= expiresUtc)
        {
            return null;
        }

        return new LicenseTokenModel(jwt, expiresUtc);
    }

    private static string? GetDeviceName()
    {
        var machineName = global::System.Environment.MachineName;

        return machineName;
    }

    /// <summary>
    /// Combines a coarse OS name with the runtime's OS description and process architecture,
    /// separated by " | ", for example "Windows | &lt;description&gt; | X64".
    /// </summary>
    private static string GetPlatform()
    {
        var os =
            OperatingSystem.IsWindows() ? "Windows" :
            OperatingSystem.IsMacOS() ? "MacOS" :
            OperatingSystem.IsLinux() ? "Linux" :
            "unknown";

        return $"{os} | {RuntimeInformation.OSDescription} | {RuntimeInformation.ProcessArchitecture}";
    }

    /// <summary>
    /// Blank or whitespace input gives null; otherwise the trimmed value is cut to maxLen
    /// characters, so "  abcdef " with maxLen 3 gives "abc".
    /// </summary>
    private static string? Truncate(string? value, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim();
        return value.Length <= maxLen ? value : value[..maxLen];
    }
}
