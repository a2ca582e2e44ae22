/*
 * Walks every ensemble and lets RoleSections.AddMissingAsync add the role sections it lacks, all
 * in the one transaction that DataMigration opens.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.Settings;

namespace rallezo.Services.Ensembles.BuiltIn;

/// <summary>
/// Adds the role sections missing from each ensemble.
/// </summary>
public sealed class RoleSectionsMigration : DataMigration
{
    public const string MigrationId = "ensure-role-sections-v1";

    public RoleSectionsMigration(IDbContextFactory<ApplicationDbContext> contextFactory) : base(contextFactory) { }

    public override string Id => MigrationId;

    protected override async Task ApplyInTransactionAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // The ids are fully loaded before the loop, so no query is still open on the context while
        // AddMissingAsync uses it.
        foreach (var ensembleId in await context.Ensembles.Select(e => e.Id).ToListAsync(cancellationToken))
        {
            await RoleSections.AddMissingAsync(context, ensembleId, cancellationToken);
        }
    }
}
