/*
 * Two-step import: BuildPlanAsync reads a stream into a plan, which ImportAsync then takes with
 * options; both return a ServiceResult and can be cancelled.
 */
using rallezo.Services.Results;
using rallezo.Services.SettingsExchange.Models;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsImportService
{
    Task<ServiceResult<SettingsImportPlan>> BuildPlanAsync(
        Stream source,
        CancellationToken cancellationToken = default);

    Task<ServiceResult<string>> ImportAsync(
        SettingsImportPlan plan,
        SettingsImportOptions options,
        CancellationToken cancellationToken = default);
}
