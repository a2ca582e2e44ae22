/*
 * Service form of the devices client: it takes an access token and returns ServiceResult values.
 * GetDevicesAsync returns a read-only device list, and revoke and unrevoke return an EmptyResult.
 * includeRevoked defaults to false, as it does in IUserDevicesApi.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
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
