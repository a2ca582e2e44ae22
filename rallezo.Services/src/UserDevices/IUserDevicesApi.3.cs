/*
 * Refit client for the user's registered devices. It lists them, optionally including revoked
 * ones, and revokes or reinstates a device by id.
 */
using rallezo.Services.UserDevices.Models;
using Refit;

namespace rallezo.Services.UserDevices;

public interface IUserDevicesApi
{
    [Get("/api/user/devices")]
    Task<ApiResponse<List<UserDeviceModel>>> GetDevicesAsync(
        [Header("Authorization")] string authorization,
        [Query] bool includeRevoked = false,
        CancellationToken ct = default);

    /// <summary>
    /// deviceId fills the {deviceId} route segment, and since the response is typed as object? no
    /// response model is declared.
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
