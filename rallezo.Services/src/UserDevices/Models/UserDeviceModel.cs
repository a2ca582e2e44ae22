/*
 * Immutable record describing a device seen for a user, with optional revocation time.
 */
namespace rallezo.Services.UserDevices.Models;

public sealed record UserDeviceModel(
    Guid Id,
    Guid DeviceId,
    string DeviceName,
    string Platform,
    string AppVersion,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc,
    DateTime? RevokedUtc);
