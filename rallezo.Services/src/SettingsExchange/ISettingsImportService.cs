/*
 * Importing takes two steps. BuildPlanAsync reads a package from a stream into a plan, then
 * ImportAsync applies that plan with options; both return a ServiceResult, the second carrying a
 * string.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.Results;
using rallezo.Services.SettingsExchange.Models;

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
