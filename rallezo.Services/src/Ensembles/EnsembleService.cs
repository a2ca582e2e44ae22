/*
 * Reads and changes ensembles, opening a fresh database context for each call and disposing it
 * when the call ends. Both listing methods load every ensemble with its names, ordered by display
 * index. GetEnsemblesAsync picks one name per ensemble for the language setting, while
 * GetEnsembleDetailsAsync keeps one name per culture. Creating and copying require an English
 * name. Renaming and deleting refuse built-in ensembles. The default ensemble id is stored through
 * the settings service and is checked against the database each time it is read.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Ensembles.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.Ensembles;

public sealed class EnsembleService : IEnsembleService
{
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

    private readonly ISettingsService _settingsService;

    public EnsembleService(IDbContextFactory<ApplicationDbContext> contextFactory, ISettingsService settingsService)
    {
        _contextFactory = contextFactory;
        _settingsService = settingsService;
    }

    public async Task<IReadOnlyList<EnsembleModel>> GetEnsemblesAsync(CancellationToken cancellationToken = default)
    {
        // When the language setting reads as null, English names are used.
        var culture = await _settingsService.ReadSettingAsync<string>("LocalisationSettings.Language") ?? "en";
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var ensembles = await context.Ensembles.AsNoTracking()
            .Include(e => e.Names)
            .OrderBy(e => e.DisplayIndex)
            .ToListAsync(cancellationToken);
        return ensembles
            .Select(e => new EnsembleModel(e.Id, DisplayName(e, culture), e.IsBuiltIn, e.DisplayIndex))
            .ToArray();
    }

    public async Task<Guid> GetDefaultEnsembleIdAsync(CancellationToken cancellationToken = default)
    {
        Guid? configured = null;
        // The id is read only when the setting exists, so configured stays null if no default was
        // ever chosen.
        if (await _settingsService.HasSettingAsync("InstrumentationSettings.DefaultEnsembleId"))
        {
            configured = await _settingsService.ReadSettingAsync<Guid>("InstrumentationSettings.DefaultEnsembleId");
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // A stored id whose ensemble no longer exists is ignored; the built-in orchestra id is
        // then returned without a lookup.
        if (configured is { } id && await context.Ensembles.AnyAsync(e => e.Id == id, cancellationToken))
        {
            return id;
        }

        return BuiltInEnsembles.SymphonyOrchestraId;
    }

    public async Task<IReadOnlyList<EnsembleDetails>> GetEnsembleDetailsAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var ensembles = await context.Ensembles.AsNoTracking()
            .Include(e => e.Names)
            .OrderBy(e => e.DisplayIndex)
            .ToListAsync(cancellationToken);
        return ensembles
            .Select(e => new EnsembleDetails(
                e.Id,
                e.IsBuiltIn,
                e.DisplayIndex,
                e.Names
                    .OrderByDescending(n => n.IsDefault)
                    .DistinctBy(n => n.Culture)
                    .ToDictionary(n => n.Culture, n => n.Name)))
            .ToArray();
    }

    public async Task CreateEnsembleAsync(
        Guid id,
        IReadOnlyDictionary<string, string> names,
        CancellationToken cancellationToken = default)
    {
        // Checked before any context is opened, so a missing or blank English name writes nothing.
        if (string.IsNullOrWhiteSpace(names.GetValueOrDefault("en")))
        {
            throw new ArgumentException("An ensemble needs an English name.", nameof(names));
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The cast to int? makes MaxAsync give null on an empty table instead of throwing. The
        // first ensemble then gets index 1; otherwise it is the highest index plus one, e.g. 4
        // gives 5.
        var maxDisplayIndex = await context.Ensembles.MaxAsync(e => (int?)e.DisplayIndex, cancellationToken) ?? 0;
        var ensemble = new Ensemble
        {
            Id = id,
            IsBuiltIn = false,
            DisplayIndex = maxDisplayIndex + 1,
        };
        // Blank names are skipped, and each remaining culture gets one trimmed name marked as its
        // default.
        foreach (var (culture, name) in names.Where(n => !string.IsNullOrWhiteSpace(n.Value)))
        {
            ensemble.Names.Add(new EnsembleName
            {
                Id = Guid.NewGuid(),
                Culture = culture,
                Name = name.Trim(),
                IsDefault = true,
            });
        }

        context.Ensembles.Add(ensemble);
        await context.SaveChangesAsync(cancellationToken);
        // Runs only after the ensemble has been saved, and not inside a transaction with that
        // insert.
        await InstrumentsAndSections.RoleSections.AddMissingAsync(context, id, cancellationToken);
    }

    public async Task DuplicateEnsembleAsync(
        Guid sourceId,
        Guid copyId,
        IReadOnlyDictionary<string, string> names,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(names.GetValueOrDefault("en")))
        {
            throw new ArgumentException("An ensemble needs an English name.", nameof(names));
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Only the source is checked here; copyId is passed on as given.
        if (!await context.Ensembles.AnyAsync(e => e.Id == sourceId, cancellationToken))
        {
            throw new ArgumentException("There's no such ensemble to copy.", nameof(sourceId));
        }

        // Everything the duplicator writes commits together; if CopyAsync throws, the uncommitted
        // transaction is rolled back when it is disposed.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        await new EnsembleDuplicator(context, sourceId, copyId).CopyAsync(names, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task RenameEnsembleAsync(
        Guid id,
        IReadOnlyDictionary<string, string> names,
        CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // SingleAsync throws when no ensemble has this id.
        var ensemble = await context.Ensembles.Include(e => e.Names).SingleAsync(e => e.Id == id, cancellationToken);
        if (ensemble.IsBuiltIn)
        {
            throw new InvalidOperationException("Built-in ensembles can't be renamed.");
        }

        // Only cultures present in the dictionary are touched; all other names stay as they are.
        foreach (var (culture, name) in names)
        {
            var existing = ensemble.Names.Where(n => n.Culture == culture).ToList();
            if (string.IsNullOrWhiteSpace(name))
            {
                // A blank name deletes every row for that culture, except English, which is kept
                // so the ensemble never loses its English name.
                if (culture != "en")
                {
                    context.EnsembleNames.RemoveRange(existing);
                }

                continue;
            }

            // Prefers the default row, else the first row for the culture; that row takes the new
            // name and becomes the default, and any other rows for the culture are left in place.
            var current = existing.FirstOrDefault(n => n.IsDefault) ?? existing.FirstOrDefault();
            if (current is not null)
            {
                current.Name = name.Trim();
                current.IsDefault = true;
            }
            else
            {
                context.EnsembleNames.Add(new EnsembleName
                {
                    Id = Guid.NewGuid(),
                    EnsembleId = id,
                    Culture = culture,
                    Name = name.Trim(),
                    IsDefault = true,
                });
            }
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteEnsembleAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var ensemble = await context.Ensembles.SingleAsync(e => e.Id == id, cancellationToken);
        if (ensemble.IsBuiltIn)
        {
            throw new InvalidOperationException("Built-in ensembles can't be deleted.");
        }

        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        // Sections are removed and saved before the ensemble row is removed, both inside one
        // transaction, so either both deletions commit or neither does.
        context.Sections.RemoveRange(await context.Sections.Where(s => s.EnsembleId == id).ToListAsync(cancellationToken));

        await context.SaveChangesAsync(cancellationToken);
        context.Ensembles.Remove(ensemble);
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        // After the commit, a stored id that pointed at the deleted ensemble now resolves to the
        // orchestra, so the setting is rewritten to that id; this also happens when the orchestra
        // was already stored.
        if (await GetDefaultEnsembleIdAsync(cancellationToken) == BuiltInEnsembles.SymphonyOrchestraId
            && await _settingsService.HasSettingAsync("InstrumentationSettings.DefaultEnsembleId"))
        {
            await _settingsService.UpdateSettingAsync(
                "InstrumentationSettings.DefaultEnsembleId", BuiltInEnsembles.SymphonyOrchestraId);
        }
    }

    public async Task SetDefaultEnsembleAsync(Guid id, CancellationToken cancellationToken = default)
    {
        // The id is stored without checking that the ensemble exists; GetDefaultEnsembleIdAsync
        // handles a stale value.
        await _settingsService.UpdateSettingAsync("InstrumentationSettings.DefaultEnsembleId", id);
    }

    private static string DisplayName(Ensemble ensemble, string culture)
    {
        // Tries the default name in the culture, then the default English name, then any name,
        // then an empty string; for "fr" with no default French name, the default English name is
        // used.
        return ensemble.Names.FirstOrDefault(n => n.Culture == culture && n.IsDefault)?.Name
            ?? ensemble.Names.FirstOrDefault(n => n.Culture == "en" && n.IsDefault)?.Name
            ?? ensemble.Names.FirstOrDefault()?.Name
            ?? "";
    }
}
