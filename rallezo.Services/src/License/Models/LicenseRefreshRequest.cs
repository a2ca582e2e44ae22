#nullable enable
using System;

namespace rallezo.Services.License.Models
{
    /// <summary>
    /// Data sent to the backend to request a new signed license token.
    /// </summary>
    public sealed record LicenseRefreshRequest(
        Guid DeviceId,
        string? DeviceName = null,
        string? Platform = null,
        string? AppVersion = null,
        Guid? OrganizationId = null
    );
}
