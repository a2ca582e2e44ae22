/*
 * Pairs a manifest with the package contents. Every content area is nullable and init-only, so a
 * package can carry any subset of areas and leaves the rest null.
 */
namespace rallezo.Services.SettingsExchange.Models;

public sealed record SettingsPackage(
    SettingsPackageManifest Manifest,
    SettingsPackageContents Contents);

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
