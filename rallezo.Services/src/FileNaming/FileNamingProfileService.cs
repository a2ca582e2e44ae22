/*
 * Keeps one file naming profile per ensemble, always looked up by ensemble Id rather than by
 * profile Id. Reading never writes: when no profile is stored, a fresh default is returned
 * unsaved. Saving updates the stored profile for the model's ensemble or inserts one. Creating a
 * profile for a new ensemble copies another ensemble's profile and then has the section naming
 * group service copy that ensemble's groups.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.FileNaming;

/// <summary>
/// Service for managing file naming profiles.
/// </summary>
public sealed class FileNamingProfileService : IFileNamingProfileService
{
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
    private readonly ISectionNamingGroupService _sectionNamingGroupService;

    /// <summary>
    /// Initializes a new instance of the <see cref="FileNamingProfileService"/> class.
    /// </summary>
    /// <param name="contextFactory">The database context factory.</param>
    /// <param name="sectionNamingGroupService">The section naming group service.</param>
    public FileNamingProfileService(
        IDbContextFactory<ApplicationDbContext> contextFactory,
        ISectionNamingGroupService sectionNamingGroupService)
    {
        _contextFactory = contextFactory;
        _sectionNamingGroupService = sectionNamingGroupService;
    }

    /// <inheritdoc />
    public async Task<FileNamingProfileModel> GetForEnsembleAsync(
        Guid ensembleId,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The entity is only converted to a model, so it is not tracked. With no stored row, a
        // default profile with a new Id is returned without being added, so each call gives a
        // different Id until SaveAsync stores one.
        var profile = await context.FileNamingProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.EnsembleId == ensembleId, cancellationToken)
            ?? new FileNamingProfile
            {
                Id = Guid.NewGuid(),
                EnsembleId = ensembleId
            };
        return FileNamingProfileModel.FromEntity(profile);
    }

    /// <inheritdoc />
    public async Task SaveAsync(FileNamingProfileModel profile, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The match is on EnsembleId, not on profile.Id, so any model for this ensemble updates
        // its existing row.
        var entity = await context.FileNamingProfiles
            .FirstOrDefaultAsync(p => p.EnsembleId == profile.EnsembleId, cancellationToken);
        if (entity == null)
        {
            // A new row is created with the model's Id before CopyTo fills in the remaining
            // values.
            entity = new FileNamingProfile
            {
                Id = profile.Id
            };
            context.FileNamingProfiles.Add(entity);
        }

        profile.CopyTo(entity);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task CreateForEnsembleAsync(
        Guid ensembleId,
        Guid copyFromEnsembleId,
        CancellationToken cancellationToken = default)
    {
        await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken))
        {
            // An existing profile for the target ensemble is left untouched and nothing is copied
            // over it.
            var exists = await context.FileNamingProfiles
                .AnyAsync(p => p.EnsembleId == ensembleId, cancellationToken);
            if (!exists)
            {
                var source = await context.FileNamingProfiles
                    .AsNoTracking()
                    .FirstOrDefaultAsync(p => p.EnsembleId == copyFromEnsembleId, cancellationToken);
                // With no source profile, the new ensemble gets a blank default profile with a new
                // Id.
                context.FileNamingProfiles.Add(
                    source?.CopyFor(ensembleId) ?? new FileNamingProfile
                    {
                        Id = Guid.NewGuid(),
                        EnsembleId = ensembleId
                    });
                await context.SaveChangesAsync(cancellationToken);
            }
        }

        // The group copy runs after the context is disposed, and also when a profile already
        // existed, so it happens on every call.
        await _sectionNamingGroupService.CopyGroupsAsync(copyFromEnsembleId, ensembleId, cancellationToken);
    }
}
