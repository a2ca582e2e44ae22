/*
 * Turns caller-supplied callbacks into a data migration identified by a string. The constructor
 * stores the id and up to two delegates, and each override forwards to one of them; the
 * transactional one passes on the context it receives.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;

namespace rallezo.Services.Settings;

// A seed step is a DataMigration with an explicit id and optional apply delegates,
// one of which runs with the migration's transactional context.
public sealed class SeedStep : DataMigration
{
    private readonly string _id;
    private readonly Func<Task>? _apply;
    private readonly Func<ApplicationDbContext, Task>? _applyInTransaction;

    public SeedStep(
        IDbContextFactory<ApplicationDbContext> contextFactory,
        string id,
        Func<Task>? apply = null,
        Func<ApplicationDbContext, Task>? applyInTransaction = null)
        : base(contextFactory)
    {
        _id = id;
        _apply = apply;
        _applyInTransaction = applyInTransaction;
    }

    public override string Id => _id;

    /// <summary>
    /// A null delegate yields an already completed task, so an omitted callback does nothing.
    /// </summary>
    protected override Task ApplyAsync(CancellationToken cancellationToken) => _apply?.Invoke() ?? Task.CompletedTask;

    protected override Task ApplyInTransactionAsync(ApplicationDbContext context, CancellationToken cancellationToken) =>
        _applyInTransaction?.Invoke(context) ?? Task.CompletedTask;
}
