/*
 * Wraps the device API for listing, revoking and unrevoking a user's devices and turns each
 * outcome into a ServiceResult. Every call passes the access token as a Bearer authorization value
 * and maps a non-success response to a logged error result. Any exception is caught and becomes an
 * ErrorOccurredWithMessage result carrying the exception's message, so callers get a result
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using rallezo.Services.Extensions;
using rallezo.Services.Results;
using rallezo.Services.UserDevices.Models;

namespace rallezo.Services.UserDevices;

public sealed class UserDevicesService : IUserDevicesService
{
    private readonly IUserDevicesApi _api;
    private readonly ILogger<IUserDevicesService> _logger;

    public UserDevicesService(IUserDevicesApi api, ILogger<IUserDevicesService> logger)
    {
        _api = api;
        _logger = logger;
    }

    /// <summary>
    /// Revoked devices are left out by default; includeRevoked is passed straight to the API.
    /// </summary>
    public async Task<ServiceResult<IReadOnlyList<UserDeviceModel>>> GetDevicesAsync(
        string accessToken,
        bool includeRevoked = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var resp = await _api.GetDevicesAsync($"Bearer {accessToken}", includeRevoked, cancellationToken);
            // Success also needs content, so a success status with no body goes through the error
            // path.
            if (resp.IsSuccessStatusCode && resp.Content != null)
                return ServiceResult<IReadOnlyList<UserDeviceModel>>.Ok(resp.Content);

            // The logged error and the returned error come from the same converted value.
            var err = resp.Error.ToErrorResult();
            _logger.LogError(err);
            return ServiceResult<IReadOnlyList<UserDeviceModel>>.Error(err);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get devices");
            return ServiceResult<IReadOnlyList<UserDeviceModel>>.Error(ErrorCode.ErrorOccurredWithMessage, ex.Message);
        }
    }

    public async Task<ServiceResult<EmptyResult>> RevokeAsync(string accessToken, Guid deviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            var resp = await _api.RevokeAsync($"Bearer {accessToken}", deviceId, cancellationToken);
            // Only the status code matters here; any response body is ignored.
            if (resp.IsSuccessStatusCode)
                return ServiceResult<EmptyResult>.Ok(new EmptyResult());

            var err = resp.Error.ToErrorResult();
            _logger.LogError(err);
            return ServiceResult<EmptyResult>.Error(err);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to revoke device");
            return ServiceResult<EmptyResult>.Error(ErrorCode.ErrorOccurredWithMessage, ex.Message);
        }
    }

    public async Task<ServiceResult<EmptyResult>> UnrevokeAsync(string accessToken, Guid deviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            var resp = await _api.UnrevokeAsync($"Bearer {accessToken}", deviceId, cancellationToken);
            // Works like RevokeAsync: a success status alone counts as success.
            if (resp.IsSuccessStatusCode)
                return ServiceResult<EmptyResult>.Ok(new EmptyResult());

            var err = resp.Error.ToErrorResult();
            _logger.LogError(err);
            return ServiceResult<EmptyResult>.Error(resp.Error.ToErrorResult());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to unrevoke device");
            return ServiceResult<EmptyResult>.Error(ErrorCode.ErrorOccurredWithMessage, ex.Message);
        }
    }
}
