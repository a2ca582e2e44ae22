/*
 * Records the compatibility status of one imported print configuration on a target platform, keyed
 * by imported paper Id and print type, together with an optional printer name and the stored and
 * current driver versions.
 */
using rallezo.Domain.Entities;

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
