using System;

namespace rallezo.Services.License.Models;

/// <summary>
/// ExpiresUtc is compared against DateTime.UtcNow, so it must hold a UTC time.
/// </summary>
public sealed record LicenseTokenModel(string? Token, DateTime ExpiresUtc);

/// <param name="JwksJson">The cached JWKS JSON document.</param>
/// <param name="FetchedUtc">UTC time the JWKS was fetched or refreshed.</param>
public sealed record JwksPayload(string JwksJson, DateTime FetchedUtc);

/// <summary>
/// DeviceId is required; all others optional.
/// </summary>
public sealed record LicenseRefreshRequest(
    Guid DeviceId,
    string? DeviceName = null,
    string? Platform = null,
    string? AppVersion = null,
    Guid? OrganizationId = null);
