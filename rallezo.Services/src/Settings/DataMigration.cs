/*
 * Base class for one-off data changes that each run once and are recorded by Id in
 * AppliedDataMigrations. RunOnceAsync checks for the record and runs the ApplyAsync hook with no
 * transaction. It then opens a transaction, checks again, runs ApplyInTransactionAsync on that
 * transaction's context and saves those changes with the new record before committing.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Helpers;

namespace rallezo.Services.Settings;

/// <summary>
/// A one-off change to the database's data. It runs after the schema migrations and is recorded
/// by <see cref="Id"/>, so it runs only once.
/// </summary>
public abstract class DataMigration
{
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

    protected DataMigration(IDbContextFactory<ApplicationDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>The id this migration is recorded under once it has run.</summary>
    public abstract string Id { get; }

    /// <summary>
    /// Runs the migration unless it has already been recorded. <see cref="ApplyAsync"/> runs
    /// first, outside any transaction. Then <see cref="ApplyInTransactionAsync"/> and the record
    /// of the migration are saved together in one transaction.
    /// </summary>
    public async Task RunOnceAsync(CancellationToken cancellationToken = default)
    {
        await using (var check = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            // AsNoTracking is used because this context only answers yes or no and is disposed
            // before any work starts.
            if (await check.AppliedDataMigrations.AsNoTracking().AnyAsync(m => m.Id == Id, cancellationToken))
                return;
        }

        // If a later step throws or finds the record already saved, this work is not undone and
        // runs again on the next attempt, so it has to cope with being repeated.
        await ApplyAsync(cancellationToken);

        // Checked again inside the transaction, in case the migration was recorded in the meantime.
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);

        // Returning here disposes the transaction without a commit, so nothing done in it is
        // saved.
        if (await context.AppliedDataMigrations.AnyAsync(m => m.Id == Id, cancellationToken))
            return;

        await ApplyInTransactionAsync(context, cancellationToken);

        context.AppliedDataMigrations.Add(new AppliedDataMigration
        {
            Id = Id,
            AppliedUtc = DateTime.UtcNow,
            ApplicationVersion = ApplicationVersionHelper.GetFormattedVersionNumber(),
        });
        // One save stores the subclass's tracked changes and the record together; if the save or
        // the commit throws, the uncommitted transaction is rolled back on disposal, and the
        // migration runs again next time.
        await context.SaveChangesAsync(cancellationToken);

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Work done outside any transaction, before the migration is recorded.
    /// </summary>
    protected virtual Task ApplyAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Work saved in the same transaction as the record of this migration. Either both are saved
    /// or neither is.
    /// </summary>
    protected virtual Task ApplyInTransactionAsync(ApplicationDbContext context, CancellationToken cancellationToken) =>
        Task.CompletedTask;
}
