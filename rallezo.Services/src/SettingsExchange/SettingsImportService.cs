/*
 * Runs the two import steps. BuildPlanAsync reads the package file, brings it to the current
 * format, validates it and has the planner build the plan; a file that cannot be read gives a
 * failed result. ImportAsync checks the chosen areas against the plan and then lets each import
 * handler of a chosen area apply the package, in handler order, on one context inside one
 * transaction, so either every chosen area is imported or none is.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Services.Results;
using rallezo.Services.SettingsExchange.Importing;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public sealed class SettingsImportService : ISettingsImportService
{
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
    private readonly ISettingsPackageFileStore _fileStore;
    private readonly ISettingsPackageMigrator _migrator;
    private readonly ISettingsPackageValidator _validator;
    private readonly ISettingsImportPlanner _planner;
    private readonly IEnumerable<ISettingsImportHandler> _handlers;
    private readonly ILogger<SettingsImportService> _logger;

    public SettingsImportService(
        IDbContextFactory<ApplicationDbContext> contextFactory,
        ISettingsPackageFileStore fileStore,
        ISettingsPackageMigrator migrator,
        ISettingsPackageValidator validator,
        ISettingsImportPlanner planner,
        IEnumerable<ISettingsImportHandler> handlers,
        ILogger<SettingsImportService> logger)
    {
        _contextFactory = contextFactory;
        _fileStore = fileStore;
        _migrator = migrator;
        _validator = validator;
        _planner = planner;
        _handlers = handlers;
        _logger = logger;
    }

    public async Task<ServiceResult<SettingsImportPlan>> BuildPlanAsync(
        Stream source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        SettingsPackage package;
        try
        {
            // The file store and the migrator report every unreadable or unsupported package as
            // InvalidDataException.
            package = _migrator.MigrateToCurrent(await _fileStore.ReadAsync(source, cancellationToken));
        }
        catch (InvalidDataException exception)
        {
            _logger.LogWarning(exception, "The settings package could not be read");
            return ServiceResult<SettingsImportPlan>.Error("SettingsImportPackageReadFailed", exception.Message);
        }

        // Validation problems travel in the plan, so the preview can show them.
        var preview = _validator.Validate(package);
        return ServiceResult<SettingsImportPlan>.Ok(await _planner.BuildAsync(package, preview, cancellationToken));
    }

    public async Task<ServiceResult<string>> ImportAsync(
        SettingsImportPlan plan,
        SettingsImportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(options);

        if (!plan.CanImport)
        {
            return ServiceResult<string>.Error(plan.Errors.Select(issue =>
                new ErrorResult(issue.MessageKey, issue.MessageParameters.ToArray())));
        }

        // No selection means every area the package holds.
        var packageDomains = plan.Package.Manifest.Contents.ToHashSet();
        var selectedDomains = options.SelectedDomains ?? packageDomains;
        if (selectedDomains.Count == 0)
        {
            return ServiceResult<string>.Error("SettingsImportNoAreasSelected");
        }

        if (!selectedDomains.All(packageDomains.Contains))
        {
            return ServiceResult<string>.Error("SettingsImportInvalidAreaSelection");
        }

        var unsupported = selectedDomains.Where(domain => _handlers.All(handler => handler.Domain != domain)).ToArray();
        if (unsupported.Length > 0)
        {
            return ServiceResult<string>.Error("SettingsImportUnsupportedDomains", string.Join(", ", unsupported));
        }

        try
        {
            await using var dbContext = await _contextFactory.CreateDbContextAsync(cancellationToken);
            await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken);
            var context = new SettingsImportContext(dbContext, plan.Package, options);

            foreach (var handler in _handlers.Where(handler => selectedDomains.Contains(handler.Domain)).OrderBy(handler => handler.Order))
            {
                await handler.ApplyAsync(context, cancellationToken);
                // Saved after each area, so a later handler finds what an earlier one added.
                await dbContext.SaveChangesAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
            return ServiceResult<string>.Ok("SettingsImportComplete");
        }
        catch (Exception exception)
        {
            // The transaction was not committed, so nothing of this import is kept.
            _logger.LogError(exception, "Importing the settings package failed");
            return ServiceResult<string>.Error("SettingsImportFailedWithMessage", exception.Message);
        }
    }
}
