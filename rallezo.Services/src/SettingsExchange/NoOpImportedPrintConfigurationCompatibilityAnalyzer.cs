/*
 * Gives every imported print configuration an explicit not-assessed result for the Unknown
 * platform instead of judging its compatibility. The work is synchronous and is returned as an
 * already completed task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

/// <summary>
/// Keeping this explicit avoids disguising "not yet assessed" as an
/// actual compatibility decision.
/// </summary>
public sealed class NoOpImportedPrintConfigurationCompatibilityAnalyzer
    : IImportedPrintConfigurationCompatibilityAnalyzer
{
    public PrintConfigurationPlatform Platform =>
        PrintConfigurationPlatform.Unknown;

    public Task<IReadOnlyList<ImportedPrintConfigurationAssessment>> AssessAsync(
        IEnumerable<PrintConfigurationDto> configurations,
        CancellationToken cancellationToken = default)
    {
        // Produces exactly one assessment per input, carrying over the paper id and print type,
        // leaving the printer unset. ToArray runs the enumeration immediately.
        var assessments = configurations
            .Select(configuration => (ImportedPrintConfigurationAssessment)new()
            {
                ImportedPaperId = configuration.PaperId,
                PrintType = configuration.PrintType,
                TargetPlatform = Platform,
                Status = ImportedPrintConfigurationCompatibilityStatus.NotAssessed,
                PrinterName = null
            })
            .ToArray();

        return Task.FromResult<IReadOnlyList<ImportedPrintConfigurationAssessment>>(
            assessments);
    }
}
