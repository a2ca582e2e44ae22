/*
 * Refit client for the user's signed-in devices. GET lists them, optionally including revoked
 * ones, and two POST calls revoke or unrevoke a single device; each call sends an Authorization
 * header.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.UserDevices.Models;
using Refit;

namespace rallezo.Services.UserDevices;

public interface IUserDevicesApi
{
    [Get("/api/user/devices")]
    Task<ApiResponse<List<UserDeviceModel>>> GetDevicesAsync(
        [Header("Authorization")] string authorization,
        [Query]  bool includeRevoked = false,
        CancellationToken ct = default);

    /// <summary>
    /// Refit fills {deviceId} in the route from the parameter of the same name, so the two names
    /// must keep matching.
    /// </summary>
    [Post("/api/user/devices/{deviceId}/revoke")]
    Task<ApiResponse<object?>> RevokeAsync(
        [Header("Authorization")] string authorization,
        Guid deviceId,
        CancellationToken ct = default);

    [Post("/api/user/devices/{deviceId}/unrevoke")]
    Task<ApiResponse<object?>> UnrevokeAsync(
        [Header("Authorization")] string authorization,
        Guid deviceId,
        CancellationToken ct = default);
}
