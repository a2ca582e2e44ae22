/*
 * Keeps the quick instrumentations in the database in step with the models that callers edit, and
 * moves entries held as loose text or as old settings over to parsed structures. Each public
 * method opens its own short-lived context from the factory and saves before it returns. Text and
 * structures are converted by the parsing service, which must be initialised for an ensemble
 * before it parses or formats. The two fields record what it was last initialised with, so
 * consecutive entries of the same ensemble skip re-initialising.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.QuickInstrumentations.BuiltIn;
using rallezo.Services.QuickInstrumentations.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.QuickInstrumentations;

public class QuickInstrumentationService(IDbContextFactory<ApplicationDbContext> contextFactory,
    ILogger<QuickInstrumentationService> logger,
    ISettingsService settingsService,
    IInstrumentationParsingService parsingService) : IQuickInstrumentationService
{
    /// <summary>
    /// Ensemble the parsing service was last initialised for through UseParsingFor; null makes the
    /// next call initialise it again.
    /// </summary>
    private Guid? _parsingEnsembleId;
    /// <summary>
    /// Designation words passed at that initialisation; they are compared by reference, so an equal
    /// but distinct object still causes re-initialisation.
    /// </summary>
    private InstrumentationParsing.Model.PartDesignationWords? _parsingDesignations;

    /// <summary>
    /// Migration to version 3: every quick instrumentation whose structure has not been
    /// parsed yet (and which has loose text in <see cref="QuickInstrumentation.Instrumentation"/>)
    /// is parsed and stored as JSON, after which the text is cleared.
    /// </summary>
    public async Task ReadTextFromBefore3Async(CancellationToken cancellationToken = default)
    {
        // Cleared so the first entry always initialises the parser instead of relying on a cached
        // ensemble from an earlier call.
        _parsingEnsembleId = null;

        await using ApplicationDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken);

        // Only rows with text are loaded; rows with empty Instrumentation are left untouched.
        var withText = await context.QuickInstrumentations
            .Where(qi => qi.Instrumentation != "")
            .ToListAsync(cancellationToken);

        foreach (QuickInstrumentation quickInstrumentation in withText)
        {
            // An existing Structure is kept and the text is not parsed; otherwise the text is
            // parsed, and a failed parse gives null.
            quickInstrumentation.Structure ??= await ParseToJsonAsync(quickInstrumentation.Instrumentation, quickInstrumentation.EnsembleId);

            // Text is cleared only once a structure exists, so entries that could not be parsed
            // keep their text for a later attempt.
            if (quickInstrumentation.Structure != null)
            {
                quickInstrumentation.Instrumentation = "";
            }
        }

        // All rows are saved in one call, so a cancellation before this point stores none of the
        // changes.
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the JSON of the parsed structure, or null when the parser returns null or throws;
    /// errors are logged as warnings and not rethrown, so one bad entry does not stop the
    /// migration.
    /// </summary>
    private async Task<string?> ParseToJsonAsync(string instrumentation, Guid ensembleId)
    {
        try
        {
            // Initialisation sits inside the try, so its failures are also logged and turned into
            // null.
            UseParsingFor(ensembleId);
            InstrumentationParsing.Model.Instrumentation? structure = await parsingService.ParseAsync(instrumentation);
            return structure == null ? null : InstrumentationParsing.Model.InstrumentationJson.Serialize(structure);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Could not parse quick instrumentation '{Instrumentation}'.", instrumentation);
            return null;
        }
    }

    /// <summary>
    /// Returns models ordered by DisplayIndex, optionally limited to entries in use or to one
    /// ensemble; for entries with a structure, Instrumentation is replaced by text formatted with
    /// the given designation words.
    /// </summary>
    public async Task<IEnumerable<QuickInstrumentationModel>> GetQuickInstrumentationsAsync(bool inUseOnly = false,
        Guid? ensembleId = null,
        InstrumentationParsing.Model.PartDesignationWords? designations = null)
    {
        QuickInstrumentationModel[] quickInstrumentations;

        using (ApplicationDbContext context = contextFactory.CreateDbContext())
        {
            IQueryable<QuickInstrumentation> queryable = context.QuickInstrumentations.AsQueryable();

            if (inUseOnly)
            {
                queryable = queryable.Where(qi => qi.InUse);
            }

            if (ensembleId != null)
            {
                queryable = queryable.Where(qi => qi.EnsembleId == ensembleId);
            }

            quickInstrumentations = await queryable.Select(qi => new QuickInstrumentationModel
            {
                Id = qi.Id,
                DisplayIndex = qi.DisplayIndex,
                DisplayNames = qi.DisplayNames ?? new Dictionary<string, string>(),
                Instrumentation = qi.Instrumentation,
                Structure = InstrumentationParsing.Model.InstrumentationJson.Deserialize(qi.Structure),
                EnsembleId = qi.EnsembleId,
                IsMandatory = qi.IsMandatory,
                Icon = qi.Icon,
                InUse = qi.InUse,
                IsEditable = qi.IsEditable,
            })
            .OrderBy(qi => qi.DisplayIndex)
            .ToArrayAsync();
        }

        _parsingEnsembleId = null;
        // Sorting by ensemble groups the entries so the parser is initialised once per ensemble:
        // unsorted ensembles A, B, A would initialise three times, sorted A, A, B only twice.
        foreach (QuickInstrumentationModel quickInstrumentation in quickInstrumentations.Where(m => m.Structure != null).OrderBy(m => m.EnsembleId))
        {
            UseParsingFor(quickInstrumentation.EnsembleId, designations);
            quickInstrumentation.Instrumentation = await parsingService.FormatAsync(quickInstrumentation.Structure!);
        }

        return quickInstrumentations;
    }

    /// <summary>
    /// Makes the stored set match the models: rows whose Id is absent from the models are deleted,
    /// unknown Ids are inserted, and every other row is overwritten field by field.
    /// </summary>
    public async Task UpdateQuickInstrumentationsAsync(IEnumerable<QuickInstrumentationModel> quickInstrumentationModels)
    {
        using ApplicationDbContext context = contextFactory.CreateDbContext();

        QuickInstrumentation[] quickInstrumentations = await context.QuickInstrumentations.ToArrayAsync();

        // Remove quick instrumentations which have been deleted
        IEnumerable<QuickInstrumentation> quickInstrumentationsToDelete = quickInstrumentations.Where(i => !quickInstrumentationModels.Any(m => m.Id == i.Id));
        context.QuickInstrumentations.RemoveRange(quickInstrumentationsToDelete);
        // Deletions are saved before reloading, so the lookup below sees only the surviving rows.
        await context.SaveChangesAsync();

        quickInstrumentations = await context.QuickInstrumentations.ToArrayAsync();

        foreach (QuickInstrumentationModel quickInstrumentationModel in quickInstrumentationModels)
        {
            // Check if quick instrumentation has not been added
            QuickInstrumentation? quickInstrumentation = quickInstrumentations.FirstOrDefault(qi => qi.Id == quickInstrumentationModel.Id);
            // EnsembleId is set only when a row is created, so a changed ensemble on an existing
            // model is not stored.
            if (quickInstrumentation == null)
            {
                quickInstrumentation = new QuickInstrumentation
                {
                    Id = quickInstrumentationModel.Id,
                    EnsembleId = quickInstrumentationModel.EnsembleId,
                };

                context.QuickInstrumentations.Add(quickInstrumentation);
            }

            quickInstrumentation.DisplayNames = quickInstrumentationModel.DisplayNames;
            quickInstrumentation.DisplayIndex = quickInstrumentationModel.DisplayIndex;
            quickInstrumentation.IsMandatory = quickInstrumentationModel.IsMandatory;

            // A null Structure leaves the stored structure and text as they are, so entries not
            // yet parsed keep their text.
            if (quickInstrumentationModel.Structure != null)
            {
                quickInstrumentation.Structure = InstrumentationParsing.Model.InstrumentationJson.Serialize(quickInstrumentationModel.Structure);
                quickInstrumentation.Instrumentation = "";
            }

            quickInstrumentation.Icon = quickInstrumentationModel.Icon;
            quickInstrumentation.InUse = quickInstrumentationModel.InUse;
            quickInstrumentation.IsEditable = quickInstrumentationModel.IsEditable;
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Adds an instrumentation of a built-in quick instrumentation which has yet to be stored.
    /// </summary>
    public async Task AddBuiltInIfRequiredAsync(BuiltInQuickInstrumentation preset)
    {
        using ApplicationDbContext context = contextFactory.CreateDbContext();

        // A row with the preset's Id already exists, whatever its contents, so nothing is added.
        if (await context.QuickInstrumentations.AnyAsync(qi => qi.Id == preset.Id))
        {
            return;
        }

        string instrumentation = "";
        string? structure = InstrumentationParsing.Model.InstrumentationJson.Serialize(preset.Structure);

        // A value kept as an old setting wins over the built-in structure: its text is stored
        // unparsed and the setting is deleted, so this branch runs at most once per preset.
        if (await settingsService.HasSettingAsync(preset.LegacySettingName))
        {
            instrumentation = await settingsService.ReadSettingAsync<string>(preset.LegacySettingName);
            structure = null;
            await settingsService.DeleteSettingAsync(preset.LegacySettingName);
        }

        context.QuickInstrumentations.Add(new QuickInstrumentation
        {
            Id = preset.Id,
            EnsembleId = preset.Structure.EnsembleId ?? BuiltInEnsembles.SymphonyOrchestraId,
            DisplayIndex = preset.DisplayIndex,
            DisplayName = preset.EnglishName,
            Instrumentation = instrumentation,
            Structure = structure,
            IsMandatory = true,
            Icon = preset.Icon,
            InUse = true,
            IsEditable = preset.IsEditable,
        });

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Uses the built-in structure for each quick instrumentation which has yet to be stored as a structure and
    /// whose stored text means the same thing.
    /// </summary>
    public async Task UseBuiltInStructuresAsync(IEnumerable<BuiltInQuickInstrumentation> presets)
    {
        // Reset so the first preset checked always initialises the parser.
        _parsingEnsembleId = null;

        using ApplicationDbContext context = contextFactory.CreateDbContext();

        foreach (BuiltInQuickInstrumentation preset in presets)
        {
            QuickInstrumentation? stored = await context.QuickInstrumentations.FirstOrDefaultAsync(qi => qi.Id == preset.Id);

            // Only stored rows that still hold text are compared; missing rows and rows already
            // cleared are skipped.
            if (stored != null && !string.IsNullOrEmpty(stored.Instrumentation) &&
                await MeansAsync(stored.Instrumentation, preset))
            {
                stored.Structure = InstrumentationParsing.Model.InstrumentationJson.Serialize(preset.Structure);
                stored.Instrumentation = "";
            }
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The text means the same as the preset when both format to identical strings with the same
    /// parser setup, so differences that vanish on formatting count as equal; unparsable text never
    /// matches.
    /// </summary>
    private async Task<bool> MeansAsync(string text, BuiltInQuickInstrumentation preset)
    {
        UseParsingFor(preset.Structure.EnsembleId ?? BuiltInEnsembles.SymphonyOrchestraId);

        InstrumentationParsing.Model.Instrumentation? parsed;
        try
        {
            parsed = await parsingService.ParseAsync(text);
        }
        catch (Exception e)
        {
            logger.LogWarning(e, "Could not parse quick instrumentation '{Instrumentation}'.", text);
            return false;
        }

        return parsed != null && await parsingService.FormatAsync(parsed) == await parsingService.FormatAsync(preset.Structure);
    }

    /// <summary>
    /// Re-initialises the parser only when the ensemble differs or a different designations object
    /// is given.
    /// </summary>
    private void UseParsingFor(Guid ensembleId, InstrumentationParsing.Model.PartDesignationWords? designations = null)
    {
        if (_parsingEnsembleId != ensembleId || !ReferenceEquals(_parsingDesignations, designations))
        {
            parsingService.Initialise(ensembleId, designations, null);
            _parsingEnsembleId = ensembleId;
            _parsingDesignations = designations;
        }
    }
}
