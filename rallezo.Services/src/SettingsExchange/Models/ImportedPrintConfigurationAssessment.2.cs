/*
 * Holds the compatibility result for one imported print configuration, identified by imported
 * paper id and print type for a target platform. The printer name and both driver versions are
 * optional and may be null.
 */
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class ImportedPrintConfigurationAssessment
{
    public required Guid ImportedPaperId { get; init; }

    public required PrintType PrintType { get; init; }

    public required PrintConfigurationPlatform TargetPlatform { get; init; }

    public required ImportedPrintConfigurationCompatibilityStatus Status { get; init; }

    public string? PrinterName { get; init; }

    public string? StoredDriverVersion { get; init; }

    public string? CurrentDriverVersion { get; init; }
}
