/*
 * Brings the database to the current schema and data while holding a lock tied to the database
 * file, so two running copies never migrate the same file at once. RunAsync and
 * HasPendingMigrationsAsync each call LockAsync first. It reads the database path from a
 * short-lived context and acquires the lock, or returns null when there is no file. The lock is
 * held until the calling method returns, so the schema migrations, every data migration and the
 * pending-migrations check all happen inside it. Each step opens its own context from the factory
 * rather than sharing one.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using rallezo.Domain;

namespace rallezo.Services.Settings;

/// <summary>
/// Brings the database up to date on the way in.
///
/// Runs the schema migrations first and then every registered <see cref="DataMigration"/>.
/// All of it happens under one lock on the database file. If a second copy of the application
/// opens the same database, it waits instead of migrating it at the same time.
/// </summary>
public sealed class DatabaseStartupService
{
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
    private readonly IEnumerable<DataMigration> _dataMigrations;
    private readonly ILogger<DatabaseStartupService> _logger;

    public DatabaseStartupService(
        IDbContextFactory<ApplicationDbContext> contextFactory,
        IEnumerable<DataMigration> dataMigrations,
        ILogger<DatabaseStartupService>? logger = null)
    {
        _contextFactory = contextFactory;
        _dataMigrations = dataMigrations;
        // Logging is optional; without a logger, the waiting message from LockAsync is discarded.
        _logger = logger ?? NullLogger<DatabaseStartupService>.Instance;
    }

    /// <summary>
    /// True when the database still has schema migrations to apply. Asked under the same lock
    /// as <see cref="RunAsync"/>.
    /// </summary>
    public async Task<bool> HasPendingMigrationsAsync(CancellationToken cancellationToken = default)
    {
        // LockAsync returns null for an in-memory database, and that is allowed here because the
        // using statement then has nothing to dispose.
        using var databaseLock = await LockAsync(cancellationToken);

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);

        return (await context.Database.GetPendingMigrationsAsync(cancellationToken)).Any();
    }

    /// <summary>
    /// Brings the database into the shape this version expects:
    ///
    ///  1. <b>Schema migrations.</b> These run first, so the data migrations find the current
    ///     schema.
    ///  2. <b>Data migrations</b> (<see cref="DataMigration"/>), in registration order. Each one
    ///     runs only if it has not been recorded yet.
    ///
    /// Both happen under the database lock.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        using var databaseLock = await LockAsync(cancellationToken);

        await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            // The longer timeout is set only on this context, which is disposed before the data
            // migrations start, so it does not carry over to the contexts they open.
            context.Database.SetCommandTimeout(TimeSpan.FromMinutes(5));
            await context.Database.MigrateAsync(cancellationToken);
        }

        // In registration order.
        foreach (var dataMigration in _dataMigrations)
            await dataMigration.RunOnceAsync(cancellationToken);
    }

    /// <summary>
    /// Takes the lock for this database's file, if there is a file. An in-memory database has no
    /// file to lock.
    /// </summary>
    private async Task<DatabaseStartupLock?> LockAsync(CancellationToken cancellationToken)
    {
        // The path comes from the connection of a short-lived context.
        string? databasePath;
        await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            databasePath = context.Database.GetDbConnection().DataSource;
        }

        // A data source of ":memory:" or an empty one has no file, so no lock is taken and the
        // caller runs without one.
        if (string.IsNullOrEmpty(databasePath) || databasePath == ":memory:")
            return null;

        // GetFullPath makes a relative data source absolute against the current directory, so
        // copies that name the same file derive the same lock path; waiting lets the wait show
        // up in the log.
        return await DatabaseStartupLock.AcquireAsync(
            DatabaseStartupLock.PathFor(Path.GetFullPath(databasePath)),
            waiting: () => _logger.LogInformation(
                "Another copy of RALLEZO is bringing the database up to date: waiting for it."),
            cancellationToken: cancellationToken);
    }
}
