/*
 * Reports what an export produced: the package identifier, its format version, the content areas
 * written, and whether credentials or printer driver settings were included.
 */
using System;
using System.Collections.Generic;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class SettingsExportResult
{
    public required Guid PackageId { get; init; }

    public required int FormatVersion { get; init; }

    public required IReadOnlyCollection<SettingsPackageContentType> Contents { get; init; }

    public required bool ContainsCredentials { get; init; }

    public required bool ContainsPrinterDriverSettings { get; init; }
}
