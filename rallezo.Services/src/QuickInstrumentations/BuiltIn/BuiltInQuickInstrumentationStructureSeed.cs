/*
 * Runs as a data migration that hands every built-in quick instrumentation to the quick
 * instrumentation service, which applies their structures.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Services.Settings;

namespace rallezo.Services.QuickInstrumentations.BuiltIn;

/// <summary>
/// One-shot data migration that applies the built-in Quick Instrumentation structures.
/// </summary>
public sealed class BuiltInQuickInstrumentationStructureSeed(
    IDbContextFactory<ApplicationDbContext> contextFactory,
    IQuickInstrumentationService quickInstrumentationService
) : DataMigration(contextFactory)
{
    public const string SeedId = "seed-built-in-quick-instrumentation-structures-v1";

    public override string Id => SeedId;

    /// <summary>
    /// Passes all built-in entries, in display order, in a single service call.
    /// </summary>
    protected override Task ApplyAsync(CancellationToken cancellationToken) =>
        quickInstrumentationService.UseBuiltInStructuresAsync(OrchestraQuickInstrumentations.All);
}
