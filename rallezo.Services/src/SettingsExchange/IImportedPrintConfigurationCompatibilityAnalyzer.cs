/*
 * Assesses imported print configurations for the platform given by Platform, returning a read-only
 * list of assessments asynchronously with optional cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public interface IImportedPrintConfigurationCompatibilityAnalyzer
{
    PrintConfigurationPlatform Platform { get; }

    Task<IReadOnlyList<ImportedPrintConfigurationAssessment>> AssessAsync(
        IEnumerable<PrintConfigurationDto> configurations,
        CancellationToken cancellationToken = default);
}
