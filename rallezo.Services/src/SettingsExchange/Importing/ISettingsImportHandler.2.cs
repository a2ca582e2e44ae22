using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

/// <summary>
/// Per-domain handler that can plan and apply an import for a single <see cref="SettingsPackageContentType"/>.
/// </summary>
public interface ISettingsImportHandler
{
    /// <summary>The content domain this handler owns.</summary>
    SettingsPackageContentType Domain { get; }

    /// <summary>
    /// Ordering key. Handlers with lower values run first.
    /// </summary>
    int Order { get; }

    /// <summary>
    /// Analyses the incoming domain payload against the destination state and returns a plan
    /// detailing the resolved <see cref="SettingsImportAction"/> for the domain.
    /// </summary>
    Task<SettingsImportDomainPlan> PlanAsync(
        SettingsImportPlanningContext context,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Performs the actual persistence work described by the plan.
    /// </summary>
    Task ApplyAsync(
        SettingsImportContext context,
        CancellationToken cancellationToken = default);
}
