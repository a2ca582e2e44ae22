/*
 * Seeds the built-in brass band in one pass: it checks whether the band's ensemble row exists and,
 * if not, tracks the ensemble, its per-culture names, the band's naming group, every section with
 * its names, abbreviations, instruments and print default, and finally the quick instrumentation
 * presets. Child ids are derived from fixed base ids with Derive, and CultureIndex picks each
 * culture's byte offset, so every run produces the same ids. The method only adds entities to the
 * context and never calls SaveChanges.
 */
namespace rallezo.Services.Ensembles.BuiltIn;

using Domain;
using Domain.Entities;
using InstrumentationParsing.Model;
using Microsoft.EntityFrameworkCore;
using Settings;
using static rallezo.Services.Ensembles.BuiltIn.BrassBand;

/// <summary>
/// Adds the built-in  <see cref="BrassBand" /> to the library, unless it already exists.
/// </summary>
public sealed class BrassBandSeed(IDbContextFactory<ApplicationDbContext> contextFactory)
    : DataMigration(contextFactory)
{
    /// <summary>
    /// The seed's identity. Change it and the seed runs again for everybody, which is what you
    /// want only if the seed itself has changed.
    /// </summary>
    public const string SeedId = "seed-ensemble-brass-band-v1";

    /// <summary>
    /// Second in the ensemble order, where the orchestra sits at 0.
    /// </summary>
    private const int EnsembleDisplayIndex = 1;

    /// <summary>
    /// Where the band's ready-made instrumentations start.
    /// </summary>
    private const int PresetDisplayIndex = 1000;

    public override string Id => SeedId;

    protected override async Task ApplyInTransactionAsync(ApplicationDbContext context,
        CancellationToken cancellationToken)
    {
        // The ensemble id is the only thing checked, so if the band already exists, none of its
        // sections, names or presets are added.
        if (!await context.Ensembles.AnyAsync(e => e.Id == EnsembleId, cancellationToken))
            await AddBandAsync(context, cancellationToken);
    }

    private static async Task AddBandAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // Ensemble name ids use offset 1 plus the culture's index, so the first culture gets byte
        // 0xA1 and the second 0xA2.
        var band = new Ensemble { Id = EnsembleId, IsBuiltIn = true, DisplayIndex = EnsembleDisplayIndex };

        foreach (var (culture, name) in Names)
            band.Names.Add(new EnsembleName
            {
                Id = Derive(EnsembleId, (byte)(1 + CultureIndex(culture))),
                Name = name,
                Culture = culture,
                IsDefault = true
            });

        // Tracking the band before the queries below does not affect them, because those queries
        // read other tables.
        context.Ensembles.Add(band);

        // Kept as a set so the section filter further down can test membership cheaply. Section
        // instruments the library lacks are dropped without an error.
        var instrumentIds = (await context.Instruments.Select(i => i.Id).ToListAsync(cancellationToken)).ToHashSet();

        // The percussion section reuses the orchestra's instruments.
        var orchestraPercussion = await context.SectionInstruments.Where(m => m.SectionId == PercussionFromOrchestra)
            .Select(m => m.InstrumentId).ToListAsync(cancellationToken);

        // Falls back to whichever paper the query returns first when A3 is absent. FirstAsync
        // throws if the library has no papers at all, which stops the seed.
        var paperId = await context.Papers.AnyAsync(p => p.Id == BuiltInPapers.A3.Id, cancellationToken)
            ? BuiltInPapers.A3.Id
            : await context.Papers.Select(p => p.Id).FirstAsync(cancellationToken);

        // The band's naming group, before the sections that refer to it.
        if (!await context.SectionNamingGroups.AnyAsync(g => g.Id == BuiltInSectionNamingGroups.BandId,
                cancellationToken))
            context.SectionNamingGroups.Add(new SectionNamingGroup
            {
                Id = BuiltInSectionNamingGroups.BandId,
                EnsembleId = EnsembleId,
                Name = "Band",
                DisplayIndex = 0,
                NumberStyle = FileNameNumberStyle.Number
            });

        // Every band section is placed in this one naming group, whether the group was just added
        // or already existed.
        var namingGroupId = BuiltInSectionNamingGroups.BandId;

        // The position in SectionDefinitions becomes each section's display index, so reordering
        // the definitions reorders the sections.
        foreach (var (definition, index) in SectionDefinitions.Select((d, i) => (d, i)))
        {
            // Example: the definition at index 2 gets SectionDisplayIndex 2 and, unless it is
            // the score, SectionWithinOrchestraIndex 3. The score always gets 0 in the second
            // ordering.
            var section = new Section
            {
                Id = definition.Id,
                LegacyName = definition.Name,
                FamilyId = definition.FamilyId,
                EnsembleId = EnsembleId,
                Role = definition.Role,

                // The score takes the top position; the other sections follow in their
                // own order.
                SectionDisplayIndex = index,
                SectionWithinOrchestraIndex = definition.Role == SectionRole.Score ? 0 : index + 1,
                SectionNamingGroupId = namingGroupId,
                IsBuiltIn = true
            };

            // Name, plural and abbreviation per culture, each id Derive()d from the section's
            // own, so a re-run lands on the same ids.
            foreach (var text in definition.Texts)
            {
                // Each culture reserves three consecutive bytes for its name, plural and
                // abbreviation. Culture index 1 gives offset 4, so the three ids end in 0xA4, 0xA5
                // and 0xA6 and never overlap another culture's.
                var offset = (byte)(1 + (3 * CultureIndex(text.Culture)));

                section.Names.Add(new SectionName
                {
                    Id = Derive(definition.Id, offset),
                    Name = text.Name,
                    Culture = text.Culture,
                    IsDefault = true,
                    IsPlural = false,
                    IsBuiltIn = true
                });

                section.Names.Add(new SectionName
                {
                    Id = Derive(definition.Id, (byte)(offset + 1)),
                    Name = text.Plural,
                    Culture = text.Culture,
                    IsDefault = false,
                    IsPlural = true,
                    IsBuiltIn = true
                });

                section.Abbreviations.Add(new SectionAbbreviation
                {
                    Id = Derive(definition.Id, (byte)(offset + 2)),
                    Name = text.Abbreviation,
                    Culture = text.Culture,
                    IsDefault = true,
                    IsBuiltIn = true
                });
            }

            context.Sections.Add(section);

            // Only the instruments the library has; the percussion takes the orchestra's.
            var members = definition.Id == PercussionSectionId
                ? orchestraPercussion
                : definition.InstrumentIds.Where(instrumentIds.Contains);

            // The percussion ids copied from the orchestra are not checked against instrumentIds.
            foreach (var instrumentId in members)
                context.SectionInstruments.Add(new SectionInstrument
                    { SectionId = definition.Id, InstrumentId = instrumentId, IsBuiltIn = true });

            // ToDictionary throws if a definition lists the same culture twice.
            context.SectionPrintDefaults.Add(new SectionPrintDefault
            {
                Id = definition.PrintDefaultId,
                Name = definition.Name,

                // The display names mirror the section's own names per culture.
                DisplayNames = definition.Texts.ToDictionary(t => t.Culture, t => t.Name),
                SectionId = definition.Id,
                PaperId = paperId,
                DefaultNumCopies = 1,
                DefaultPrintType = PrintType.Booklet,
                DefaultPrintPartNumbers = false,
                CopyNumbering = CopyNumberingSettings.PartNumbers
            });
        }

        // The ready-made instrumentations, after the sections they refer to: the full band
        // first, then its variant with separate parts, then the reduced ones.
        context.QuickInstrumentations.Add(new QuickInstrumentation
        {
            Id = FullBand.Id,
            EnsembleId = EnsembleId,
            DisplayIndex = PresetDisplayIndex,
            DisplayNames = new Dictionary<string, string>(FullBand.Names),
            Structure = InstrumentationJson.Serialize(FullBand.Structure),
            Icon = "F15C",
            InUse = true,
            IsEditable = true
        });

        // This preset takes display index 1001, directly after the full band at 1000.
        context.QuickInstrumentations.Add(new QuickInstrumentation
        {
            Id = FullBandSeparateParts.Id,
            EnsembleId = EnsembleId,
            DisplayIndex = PresetDisplayIndex + 1,
            DisplayNames = new Dictionary<string, string>(FullBandSeparateParts.Names),
            Structure = InstrumentationJson.Serialize(FullBandSeparateParts.Structure),
            Icon = "F15C",
            InUse = true,
            IsEditable = true
        });

        // The section presets follow at 1002 and up in list order, so the first is 1002 and the
        // third is 1004.
        for (var index = 0; index < SectionPresets.Count; index++)
        {
            var preset = SectionPresets[index];

            context.QuickInstrumentations.Add(new QuickInstrumentation
            {
                Id = preset.Id,
                EnsembleId = EnsembleId,
                DisplayIndex = PresetDisplayIndex + 2 + index,
                DisplayNames = new Dictionary<string, string>(preset.Names),
                Structure = InstrumentationJson.Serialize(preset.Structure),
                Icon = preset.Icon,
                InUse = true,
                IsEditable = true
            });
        }
    }

    /// <summary>
    /// Besides checking that a culture is supported, the index drives every derived id offset, so
    /// reordering Cultures would change the ids a fresh seed produces.
    /// </summary>
    private static int CultureIndex(string culture)
    {
        var index = Array.IndexOf(Cultures, culture);
        // An unknown culture throws instead of returning -1, which would otherwise produce a wrong
        // offset.
        if (index < 0)
            throw new InvalidOperationException($"'{culture}' isn't one of the brass band's languages.");
        return index;
    }

    /// <summary>
    /// A Guid with its second-to-last byte moved: the version- and variant-bytes left alone, so
    /// the result is still a well-formed Guid, and deterministic, so a re-run lands on the same ids.
    /// </summary>
    private static Guid Derive(Guid baseId, byte n)
    {
        // Byte 14 lies in the Guid's final eight bytes, which ToByteArray keeps in their textual
        // order, so this is also the second-to-last byte of the string form.
        var bytes = baseId.ToByteArray();
        // For n = 4 the byte becomes 0xA4. The cast truncates if 0xA0 + n exceeds 255.
        bytes[14] = (byte)(0xA0 + n);
        return new Guid(bytes);
    }
}
