/*
 * Finds the parsing scheme an ensemble reads its instrumentation with, and stores the built-in
 * ensembles' schemes. GetDefaultSchemeAsync prefers the ensemble's chosen catalogue shorthand and
 * passes its stored matches to LoadAsync. Otherwise it converts the ensemble's stored default
 * scheme row through the mapper. LoadAsync points a shorthand's sections at the ensemble's matched
 * ones, unless the ensemble is the shorthand's own. On both paths the separators and brackets come
 * from the settings when the scheme asks for that, and each database call opens its own context.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Ensembles.BuiltIn;
using rallezo.Services.InstrumentationParsing.BuiltInSchemes;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Segments;
using rallezo.Services.Settings;

namespace rallezo.Services.InstrumentationParsing.Persistence;

public sealed class InstrumentationParsingSchemeService(
    IDbContextFactory<ApplicationDbContext> contextFactory,
    ISettingsService settingsService) : IInstrumentationParsingSchemeService
{
    public async Task<LoadedParsingScheme?> GetDefaultSchemeAsync(Guid ensembleId)
    {
        await using var context = await contextFactory.CreateDbContextAsync();
        var ensemble = await context.Ensembles.AsNoTracking().SingleOrDefaultAsync(e => e.Id == ensembleId);
        if (ShorthandCatalogue.Find(ensemble?.ShorthandKey) is { } shorthand)
        {
            // Matches are read from the stored comma-separated text. A blank value gives an empty
            // list, so every slot then counts as unmatched in LoadAsync.
            return await LoadAsync(shorthand, InstrumentationParsingSchemeMapper.DeserializeMatches(ensemble!.ShorthandMatches), ensembleId);
        }

        // Segments are loaded with the row because ToEngine orders and converts them.
        var stored = await context.InstrumentationParsingSchemes.AsNoTracking().Include(s => s.Segments)
            .FirstOrDefaultAsync(s => s.EnsembleId == ensembleId && s.IsDefault);
        if (stored is null)
        {
            return null;
        }

        var scheme = stored.ToEngine();
        return new LoadedParsingScheme(
            stored.UsesSeparatorSettings ? await WithSeparatorSettingsAsync(scheme) : scheme,
            stored.UsesSeparatorSettings);
    }

    public async Task<LoadedParsingScheme?> LoadAsync(CatalogueShorthand shorthand, IReadOnlyList<Guid> matches, Guid ensembleId)
    {
        var scheme = shorthand.Create();
        // The shorthand's own ensemble reads it with the sections it was written for.
        if (ensembleId != shorthand.EnsembleId)
        {
            // Maps each source section to the first non-empty match among its slots, and a slot
            // index beyond the matches counts as unmatched. For example, with slots 0 and 2 naming
            // section S and matches [Empty, X, Y], slot 0 is skipped and S maps to Y; with no
            // match at all, S maps to Guid.Empty.
            var taken = ShorthandCatalogue.SlotsOf(scheme)
                .GroupBy(slot => slot.SourceSectionId)
                .ToDictionary(g => g.Key, g => g.Select(slot => slot.Index < matches.Count ? matches[slot.Index] : Guid.Empty)
                    .FirstOrDefault(id => id != Guid.Empty));
            // GetValueOrDefault also gives Guid.Empty for any section id that no slot names, so
            // every section the scheme refers to ends up either matched or empty.
            scheme = Retarget(scheme, id => taken.GetValueOrDefault(id));
        }

        return new LoadedParsingScheme(
            shorthand.UsesSeparatorSettings ? await WithSeparatorSettingsAsync(scheme) : scheme,
            shorthand.UsesSeparatorSettings);
    }

    public async Task EnsureBuiltInSchemesAsync(CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        (Guid EnsembleId, Guid SchemeId, IReadOnlyList<Guid> SegmentIds, Func<ParsingSchemeDefinition> Create, bool UsesSeparatorSettings)[] builtIn =
        [
            (BuiltInEnsembles.SymphonyOrchestraId, DanielsOrchestraScheme.SchemeId, DanielsOrchestraScheme.SegmentIds, () => DanielsOrchestraScheme.Create(), true),
            (ChineseOrchestra.EnsembleId, ChineseOrchestraScheme.SchemeId, ChineseOrchestraScheme.SegmentIds, ChineseOrchestraScheme.Create, false),
        ];

        foreach (var (ensembleId, schemeId, segmentIds, create, usesSeparatorSettings) in builtIn)
        {
            // An ensemble that is not in the database, or already has a scheme or a chosen
            // shorthand, is left as it is.
            var ensemble = await context.Ensembles.SingleOrDefaultAsync(e => e.Id == ensembleId, cancellationToken);
            // The scheme id check also skips the ensemble when its built-in scheme id is already
            // taken by any row.
            if (ensemble is null || ensemble.ShorthandKey is not null
                || await context.InstrumentationParsingSchemes.AnyAsync(s => s.EnsembleId == ensembleId || s.Id == schemeId, cancellationToken))
            {
                continue;
            }

            // The mapper gives segment i the i-th of the given segment ids, so that list must be
            // at least as long as the scheme's segments.
            var scheme = InstrumentationParsingSchemeMapper.ToEntity(create(), schemeId, segmentIds, ensembleId);
            scheme.IsBuiltIn = true;
            scheme.IsDefault = true;
            scheme.UsesSeparatorSettings = usesSeparatorSettings;
            context.InstrumentationParsingSchemes.Add(scheme);
        }

        // The new schemes of all ensembles are saved together in one call; when nothing was added,
        // nothing is written.
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The scheme with the separators and brackets of the instrumentation settings, where a
    /// setting holds any.
    /// </summary>
    private async Task<ParsingSchemeDefinition> WithSeparatorSettingsAsync(ParsingSchemeDefinition scheme)
    {
        // A setting holding at least one value replaces the scheme's list; a null or empty setting
        // keeps the scheme's own list.
        async Task<IReadOnlyList<string>> Read(string name, IReadOnlyList<string> fallback) =>
            await settingsService.ReadSettingAsync<string[]>(name) is { Length: > 0 } values ? values : fallback;

        // Each of the five lists is decided on its own, so a setting for primary separators alone
        // changes only those.
        return scheme with
        {
            PrimarySeparators = await Read("InstrumentationSettings.PrimaryInstrumentationSeparators", scheme.PrimarySeparators),
            SecondarySeparators = await Read("InstrumentationSettings.SecondaryInstrumentationSeparators", scheme.SecondarySeparators),
            TertiarySeparators = await Read("InstrumentationSettings.TertiaryInstrumentationSeparators", scheme.TertiarySeparators),
            LeftBrackets = await Read("InstrumentationSettings.LeftBrackets", scheme.LeftBrackets),
            RightBrackets = await Read("InstrumentationSettings.RightBrackets", scheme.RightBrackets),
        };
    }

    /// <summary>Every section the scheme names, swapped for the one the map gives.</summary>
    private static ParsingSchemeDefinition Retarget(ParsingSchemeDefinition scheme, Func<Guid, Guid> map) =>
        scheme with
        {
            Segments = scheme.Segments.Select(segment => segment with
            {
                Targets = segment.Targets.Select(map).ToArray(),
                Locator = segment.Locator with
                {
                    Keywords = segment.Locator.Keywords?.Select(k => k with { SectionId = map(k.SectionId) }).ToArray()
                },
                Options = segment.Options switch
                {
                    DigitVectorOptions digits => digits with
                    {
                        Groups = digits.Groups.Select(g => (IReadOnlyList<DigitSlot>)g.Select(s => s with { SectionId = map(s.SectionId) }).ToArray()).ToArray(),
                        Extras = digits.Extras?.Select(s => s with { SectionId = map(s.SectionId) }).ToArray()
                    },
                    InstrumentListOptions list => list with { LeadSectionId = list.LeadSectionId is { } lead ? map(lead) : null },
                    StringsVectorOptions strings => strings with { LongTargets = strings.LongTargets?.Select(map).ToArray() },
                    var other => other
                }
            }).ToArray()
        };
}
