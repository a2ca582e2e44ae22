/*
 * Builds the import plan for a package that has been read and validated. Each import handler plans
 * its own area, in handler order, but only for the areas the validation preview found in the
 * package. The plan carries the package, every handler's items, and the preview's warnings and
 * errors followed by those of the handlers. Planning reads the database and never writes to it.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Services.SettingsExchange.Importing;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public sealed class SettingsImportPlanner : ISettingsImportPlanner
{
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
    private readonly IEnumerable<ISettingsImportHandler> _handlers;
    private readonly IImportedPrintConfigurationCompatibilityAnalyzer _printConfigurationCompatibilityAnalyzer;

    public SettingsImportPlanner(
        IDbContextFactory<ApplicationDbContext> contextFactory,
        IEnumerable<ISettingsImportHandler> handlers,
        IImportedPrintConfigurationCompatibilityAnalyzer printConfigurationCompatibilityAnalyzer)
    {
        _contextFactory = contextFactory;
        _handlers = handlers;
        _printConfigurationCompatibilityAnalyzer = printConfigurationCompatibilityAnalyzer;
    }

    public async Task<SettingsImportPlan> BuildAsync(
        SettingsPackage package,
        SettingsImportPreview validationPreview,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(validationPreview);

        var items = new List<SettingsImportPlanItem>();
        var warnings = new List<SettingsImportIssue>(validationPreview.Warnings);
        var errors = new List<SettingsImportIssue>(validationPreview.Errors);

        await using var dbContext = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var context = new SettingsImportPlanningContext(dbContext, package, _printConfigurationCompatibilityAnalyzer);
        var domains = validationPreview.Domains.Select(domain => domain.Domain).ToHashSet();

        foreach (var handler in _handlers.Where(handler => domains.Contains(handler.Domain)).OrderBy(handler => handler.Order))
        {
            var domainPlan = await handler.PlanAsync(context, cancellationToken);
            items.AddRange(domainPlan.Items);
            warnings.AddRange(domainPlan.Warnings);
            errors.AddRange(domainPlan.Errors);
        }

        return new SettingsImportPlan
        {
            Package = package,
            Items = items,
            Warnings = warnings,
            Errors = errors
        };
    }
}
