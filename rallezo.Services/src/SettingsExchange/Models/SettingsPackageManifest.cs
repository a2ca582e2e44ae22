/*
 * Package header: format tag and version, identity, creation time, application version, platform,
 * listed content areas, and flags for credentials and printer driver data.
 */
using System;
using System.Collections.Generic;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class SettingsPackageManifest
{
    public const string ExpectedFormat = "rallezo.settings";

    /// <summary>
    /// Being required, Format must be set by every object initializer, which overwrites this
    /// default.
    /// </summary>
    public required string Format { get; init; } = ExpectedFormat;

    public required int FormatVersion { get; init; }

    public required Guid PackageId { get; init; }

    public required DateTimeOffset CreatedUtc { get; init; }

    public required string ApplicationVersion { get; init; }

    public required string Platform { get; init; }

    public required IReadOnlyCollection<SettingsPackageContentType> Contents { get; init; }

    public required bool ContainsCredentials { get; init; }

    public required bool ContainsPrinterDriverSettings { get; init; }
}
