/*
 * Immutable record of a device's licence: an optional device id, a token string, and an optional
 * UTC expiry.
 */
using System;

namespace rallezo.Services.Mac.Licensing;

public sealed record LicensingState(Guid? DeviceId, string LicenseJwt, DateTime? LicenseExpiresUtc);
