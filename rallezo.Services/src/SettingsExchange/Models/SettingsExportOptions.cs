/*
 * Chooses which settings areas an export includes. Every flag defaults to true, so a default
 * instance asks for everything, and a caller leaves an area out by setting its flag to false.
 */
namespace rallezo.Services.SettingsExchange.Models;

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
