/*
 * Per-platform analyzer: it reports its PrintConfigurationPlatform and assesses imported print
 * configuration DTOs into a read-only list; cancellable.
 */
using rallezo.Services.SettingsExchange.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.SettingsExchange;

public interface IImportedPrintConfigurationCompatibilityAnalyzer
{
    PrintConfigurationPlatform Platform { get; }

    Task<IReadOnlyList<ImportedPrintConfigurationAssessment>> AssessAsync(
        IEnumerable<PrintConfigurationDto> configurations,
        CancellationToken cancellationToken = default);
}
