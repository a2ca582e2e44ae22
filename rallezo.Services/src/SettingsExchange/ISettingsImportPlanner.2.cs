/*
 * Turns a settings package and its validation preview into a SettingsImportPlan; cancellable.
 */
using rallezo.Services.SettingsExchange.Models;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsImportPlanner
{
    Task<SettingsImportPlan> BuildAsync(
        SettingsPackage package,
        SettingsImportPreview validationPreview,
        CancellationToken cancellationToken = default);
}
