/*
 * Service over the device endpoints that takes a raw access token and returns ServiceResult
 * values. Revoke and unrevoke return EmptyResult because they carry no payload.
 */
using rallezo.Services.Results;
using rallezo.Services.UserDevices.Models;

namespace rallezo.Services.UserDevices;

public interface IUserDevicesService
{
    Task<ServiceResult<IReadOnlyList<UserDeviceModel>>> GetDevicesAsync(
        string accessToken,
        bool includeRevoked = false,
        CancellationToken cancellationToken = default);

    Task<ServiceResult<EmptyResult>> RevokeAsync(
        string accessToken,
        Guid deviceId,
        CancellationToken cancellationToken = default);

    Task<ServiceResult<EmptyResult>> UnrevokeAsync(
        string accessToken,
        Guid deviceId,
        CancellationToken cancellationToken = default);
}
