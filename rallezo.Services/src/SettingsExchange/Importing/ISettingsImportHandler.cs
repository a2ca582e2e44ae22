/*
 * One handler per package content type, named in Domain, with an Order number. Each handler has a
 * planning step and an apply step, and the two take different context types and can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

public interface ISettingsImportHandler
{
    SettingsPackageContentType Domain { get; }
    int Order { get; }
    Task<SettingsImportDomainPlan> PlanAsync(
        SettingsImportPlanningContext context,
        CancellationToken cancellationToken = default);
    Task ApplyAsync(
        SettingsImportContext context,
        CancellationToken cancellationToken = default);
}
