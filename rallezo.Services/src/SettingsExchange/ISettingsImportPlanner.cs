/*
 * Builds an import plan from a package together with the preview returned by
 * ISettingsPackageValidator.Validate, so validation runs before planning.
 */
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsImportPlanner
{
    Task<SettingsImportPlan> BuildAsync(
        SettingsPackage package,
        SettingsImportPreview validationPreview,
        CancellationToken cancellationToken = default);
}
