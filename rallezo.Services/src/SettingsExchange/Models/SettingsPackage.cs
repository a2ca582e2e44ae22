/*
 * Defines the data carried when settings are exported or imported. A package pairs a manifest that
 * describes the payload with contents holding one optional section per settings area. Separate
 * option objects choose what goes into an export and what is taken from an import. The export
 * result repeats the manifest's identity and content flags, so a caller can report what was
 * written without rereading the package.
 */
using System;
using System.Collections.Generic;

namespace rallezo.Services.SettingsExchange.Models;

public sealed record SettingsPackage(
    SettingsPackageManifest Manifest,
    SettingsPackageContents Contents);

public sealed class SettingsPackageManifest
{
    public const string ExpectedFormat = "rallezo.settings";

    public required int FormatVersion { get; init; }
    /// <summary>
    /// Because the property is required, every initializer must set it explicitly; the constant
    /// gives callers a value to assign and to compare against.
    /// </summary>
    public required string Format { get; init; } = ExpectedFormat;
    public required Guid PackageId { get; init; }
    public required DateTimeOffset CreatedUtc { get; init; }
    public required string ApplicationVersion { get; init; }
    public required string Platform { get; init; }
    public required IReadOnlyCollection<SettingsPackageContentType> Contents { get; init; }
    public required bool ContainsCredentials { get; init; }
    public required bool ContainsPrinterDriverSettings { get; init; }
}

/// <summary>
/// Every area is nullable, so a package can hold any subset of areas; a null property carries
/// nothing for that area.
/// </summary>
public sealed class SettingsPackageContents
{
    public FileNamingSettingsDto? FileNaming { get; init; }
    public InstrumentationSettingsDto? Instrumentation { get; init; }
    public IntegrationSettingsDto? Integrations { get; init; }
    public PaginationSettingsDto? Pagination { get; init; }
    public InstrumentLibraryDto? InstrumentLibrary { get; init; }
    public PrintingSettingsDto? Printing { get; init; }
    public PageTemplateSettingsDto? PageTemplates { get; init; }
}

/// <summary>
/// All flags default to true, so a default-constructed instance exports every area, including
/// credentials and printer driver settings.
/// </summary>
public sealed class SettingsExportOptions
{
    public bool IncludeFileNaming { get; init; } = true;
    public bool IncludeInstrumentation { get; init; } = true;
    public bool IncludeIntegrations { get; init; } = true;
    public bool IncludePagination { get; init; } = true;
    public bool IncludeInstrumentsAndSections { get; init; } = true;
    public bool IncludePrinting { get; init; } = true;
    public bool IncludePageTemplates { get; init; } = true;
    public bool IncludeCredentials { get; init; } = true;
    public bool IncludePrinterDriverSettings { get; init; } = true;
}

public sealed class SettingsExportResult
{
    public required Guid PackageId { get; init; }
    public required int FormatVersion { get; init; }
    public required IReadOnlyCollection<SettingsPackageContentType> Contents { get; init; }
    public required bool ContainsCredentials { get; init; }
    public required bool ContainsPrinterDriverSettings { get; init; }
}

public sealed class SettingsImportOptions
{
    public IReadOnlySet<SettingsPackageContentType>? SelectedDomains { get; init; }
    public bool ImportCredentials { get; init; } = true;
    public bool ImportPrinterDriverSettings { get; init; } = true;
}
