/*
 * Seeds a built-in ensemble with its own plucked-strings family, names in several cultures,
 * sections with names and abbreviations, instrument memberships, print defaults,
 * quick-instrumentation presets and a file naming profile, all inside the transaction that
 * DataMigration supplies. ApplyInTransactionAsync adds the family and the ensemble and saves them.
 * It then hands the same context to SeedService for instruments and built-in memberships, adds the
 * extra section through ExtraSectionSeed and finishes with the naming profile. Child row ids are
 * not random: Derive builds them from a parent id by changing one byte, so every run produces the
 * same ids.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Settings;

namespace rallezo.Services.Ensembles.BuiltIn;

/// <summary>
/// Adds the built-in Chinese orchestra (中国民族乐队) to an existing database.
/// </summary>
public sealed class ChineseOrchestraSeed : DataMigration
{
    public const string SeedId = "seed-ensemble-chinese-orchestra-v1";

    /// <summary>
    /// First DisplayIndex of the presets: the full-orchestra preset takes 1100 and the other
    /// presets follow at 1101, 1102 and so on, in list order.
    /// </summary>
    private const int PresetDisplayIndex = 1100;

    private readonly SeedService _seedService;

    public ChineseOrchestraSeed(IDbContextFactory<ApplicationDbContext> contextFactory, SeedService seedService)
        : base(contextFactory) => _seedService = seedService;

    public override string Id => SeedId;

    protected override async Task ApplyInTransactionAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // The ensemble's presence is the only guard for the whole seed; once it exists, nothing
        // here is added again, even if some family, section, preset or profile rows are missing.
        if (await context.Ensembles.AnyAsync(e => e.Id == ChineseOrchestra.EnsembleId, cancellationToken))
        {
            return;
        }

        // AddFamilyAsync saves its own changes, so the family row is written before the ensemble
        // and its sections are added.
        await AddFamilyAsync(context, cancellationToken);
        await AddOrchestraAsync(context, cancellationToken);
        // Writes the ensemble, naming group, sections, memberships, print defaults and presets in
        // one save, before the SeedService steps run on the same context.
        await context.SaveChangesAsync(cancellationToken);
        await _seedService.SeedInstrumentsFromXmlAsync(context, ChineseOrchestra.Cultures);
        await _seedService.MarkBuiltInMembershipsAsync(context);

        // The fixed section outside the three roles.
        await ExtraSectionSeed.AddSectionAsync(context, ChineseOrchestra.EnsembleId, ChineseOrchestra.ExtraSectionId, false, cancellationToken);

        // The ensemble's file naming profile, copied from the symphony orchestra's.
        await AddFileNamingProfileAsync(context, cancellationToken);
    }

    private static async Task AddFamilyAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        var id = ChineseOrchestra.PluckedStringsFamilyId;
        if (await context.Families.AnyAsync(f => f.Id == id, cancellationToken))
        {
            return;
        }

        // MaxAsync over a nullable projection returns null on an empty table, so the first family
        // gets -1 + 1 = 0; otherwise it follows the highest index, so a highest index of 7 gives
        // 8.
        var next = await context.Families.MaxAsync(f => (int?)f.DisplayIndex, cancellationToken);
        context.Families.Add(new Family { Id = id, Name = "Plucked Strings", DisplayIndex = next.GetValueOrDefault(-1) + 1 });

        // n runs on across all cultures, so each culture gets two consecutive ids: the first
        // culture gets 0xA0 and 0xA1 at byte 14, the second gets 0xA2 and 0xA3, and so on.
        var n = 0;
        foreach (var (culture, name, plural) in ChineseOrchestra.PluckedStringsFamilyTexts)
        {
            context.FamilyNames.Add(new FamilyName
            {
                Id = Derive(id, (byte)n++),
                FamilyId = id,
                Name = name,
                Culture = culture,
                IsDefault = true,
                IsPlural = false
            });
            context.FamilyNames.Add(new FamilyName
            {
                Id = Derive(id, (byte)n++),
                FamilyId = id,
                Name = plural,
                Culture = culture,
                IsDefault = false,
                IsPlural = true
            });
        }

        await context.SaveChangesAsync(cancellationToken);
    }

    private static async Task AddOrchestraAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // Same placement rule as the family: after the highest ensemble DisplayIndex, or 0 when
        // there are no ensembles.
        var next = await context.Ensembles.MaxAsync(e => (int?)e.DisplayIndex, cancellationToken);

        var orchestra = new Ensemble
        {
            Id = ChineseOrchestra.EnsembleId,
            IsBuiltIn = true,
            DisplayIndex = next.GetValueOrDefault(-1) + 1
        };
        // Name ids use 1 plus the culture's position in Cultures, so the first culture's name gets
        // byte 0xA1; a culture outside Cultures makes CultureIndex throw and the seed fails.
        foreach (var (culture, name) in ChineseOrchestra.Names)
        {
            orchestra.Names.Add(new EnsembleName
            {
                Id = Derive(ChineseOrchestra.EnsembleId, (byte)(1 + CultureIndex(culture))),
                Name = name,
                Culture = culture,
                IsDefault = true
            });
        }
        context.Ensembles.Add(orchestra);

        // Every section below points at this one naming group through its fixed id, so the link is
        // set before anything is saved.
        context.SectionNamingGroups.Add(new SectionNamingGroup
        {
            Id = ChineseOrchestra.NamingGroupId,
            EnsembleId = ChineseOrchestra.EnsembleId,
            Name = "Orchestra",
            DisplayIndex = 0,
            NumberStyle = FileNameNumberStyle.Number
        });

        // Read before SeedInstrumentsFromXmlAsync runs, so only instruments already in the
        // database can become section members here.
        var instrumentIds = (await context.Instruments.Select(i => i.Id).ToListAsync(cancellationToken)).ToHashSet();

        // 打击乐 takes the instruments of the orchestra's percussion section.
        var orchestraPercussion = await context.SectionInstruments
            .Where(m => m.SectionId == ChineseOrchestra.PercussionFromOrchestra)
            .Select(m => m.InstrumentId)
            .ToListAsync(cancellationToken);

        // Print defaults use A3 when that paper exists and otherwise the first paper found;
        // FirstAsync throws when there are no papers at all.
        var paperId = await context.Papers.AnyAsync(p => p.Id == BuiltInPapers.A3.Id, cancellationToken)
            ? BuiltInPapers.A3.Id
            : await context.Papers.Select(p => p.Id).FirstAsync(cancellationToken);

        var definitions = ChineseOrchestra.SectionDefinitions;
        for (var i = 0; i < definitions.Length; i++)
        {
            var definition = definitions[i];
            // SectionDisplayIndex follows the order of SectionDefinitions.
            // SectionWithinOrchestraIndex is 0 for the score section and the position plus 1 for
            // the others, so another definition at i = 3 gets 4.
            var section = new Section
            {
                Id = definition.Id,
                LegacyName = definition.Name,
                FamilyId = definition.FamilyId,
                EnsembleId = ChineseOrchestra.EnsembleId,
                Role = definition.Role,
                SectionDisplayIndex = i,
                SectionWithinOrchestraIndex = definition.Role == SectionRole.Score ? 0 : i + 1,
                SectionNamingGroupId = ChineseOrchestra.NamingGroupId,
                IsBuiltIn = true
            };

            foreach (var text in definition.Texts)
            {
                // Each culture takes three consecutive id bytes, for the name, the plural and the
                // abbreviation: the first culture uses 0xA1 to 0xA3 and the second uses 0xA4 to
                // 0xA6.
                var group = 1 + (3 * CultureIndex(text.Culture));
                section.Names.Add(new SectionName { Id = Derive(definition.Id, (byte)group), Name = text.Name, Culture = text.Culture, IsDefault = true, IsPlural = false, IsBuiltIn = true });
                section.Names.Add(new SectionName { Id = Derive(definition.Id, (byte)(group + 1)), Name = text.Plural, Culture = text.Culture, IsDefault = false, IsPlural = true, IsBuiltIn = true });
                section.Abbreviations.Add(new SectionAbbreviation { Id = Derive(definition.Id, (byte)(group + 2)), Name = text.Abbreviation, Culture = text.Culture, IsDefault = true, IsBuiltIn = true });
            }

            context.Sections.Add(section);

            // 打击乐 gets the orchestra's percussion; the other sections get their own instruments that exist and are not the orchestra's own.
            var members = definition.Id == ChineseOrchestra.PercussionSectionId
                ? orchestraPercussion
                : definition.InstrumentIds.Where(id => instrumentIds.Contains(id) && !ChineseOrchestra.InstrumentIds.Contains(id));

            // Percussion takes the percussion section's instruments as they stand, with no filter;
            // an empty list leaves the section without members.
            foreach (var instrumentId in members)
            {
                context.SectionInstruments.Add(new SectionInstrument { SectionId = definition.Id, InstrumentId = instrumentId, IsBuiltIn = true });
            }

            // DisplayNames is keyed by culture, so ToDictionary throws if a definition lists the
            // same culture twice.
            context.SectionPrintDefaults.Add(new SectionPrintDefault
            {
                Id = definition.PrintDefaultId,
                Name = definition.Name,
                DisplayNames = definition.Texts.ToDictionary(t => t.Culture, t => t.Name),
                SectionId = definition.Id,
                PaperId = paperId,
                DefaultNumCopies = 1,
                DefaultPrintType = PrintType.Booklet,
                DefaultPrintPartNumbers = false
            });
        }

        // The names are copied into a new dictionary, so the stored preset does not share its
        // dictionary instance with ChineseOrchestra.FullOrchestra.
        context.QuickInstrumentations.Add(new QuickInstrumentation
        {
            Id = ChineseOrchestra.FullOrchestra.Id,
            EnsembleId = ChineseOrchestra.EnsembleId,
            DisplayIndex = PresetDisplayIndex,
            DisplayNames = new Dictionary<string, string>(ChineseOrchestra.FullOrchestra.Names),
            Structure = InstrumentationJson.Serialize(ChineseOrchestra.FullOrchestra.Structure),
            Icon = "F127",
            InUse = true,
            IsEditable = true
        });

        for (var i = 0; i < ChineseOrchestra.OtherPresets.Count; i++)
        {
            var preset = ChineseOrchestra.OtherPresets[i];
            context.QuickInstrumentations.Add(new QuickInstrumentation
            {
                Id = preset.Id,
                EnsembleId = ChineseOrchestra.EnsembleId,
                DisplayIndex = PresetDisplayIndex + 1 + i,
                DisplayNames = new Dictionary<string, string>(preset.Names),
                Structure = InstrumentationJson.Serialize(preset.Structure),
                Icon = preset.Icon,
                InUse = true,
                IsEditable = true
            });
        }
    }

    private static async Task AddFileNamingProfileAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        if (await context.FileNamingProfiles.AnyAsync(p => p.EnsembleId == ChineseOrchestra.EnsembleId, cancellationToken))
        {
            return;
        }

        // Read without tracking, so the symphony orchestra's profile serves only as a template and
        // is never modified through this context.
        var source = await context.FileNamingProfiles.AsNoTracking().FirstOrDefaultAsync(p => p.EnsembleId == BuiltInEnsembles.SymphonyOrchestraId, cancellationToken);
        // When the symphony orchestra has no profile, an empty profile with a fresh id is created;
        // in both cases the three settings below overwrite whatever was copied.
        var profile = source?.CopyFor(ChineseOrchestra.EnsembleId) ?? new FileNamingProfile { Id = Guid.NewGuid(), EnsembleId = ChineseOrchestra.EnsembleId };

        profile.FileNameTemplate = "<PlayerWithinOrchestraNumber> <PartInstruments>_<Title>";
        profile.FileNameTemplateNeedsReview = false;
        profile.CombinedPartNameStyle = CombinedPartNameStyle.CombinedPartComma;

        context.FileNamingProfiles.Add(profile);
        await context.SaveChangesAsync(cancellationToken);
    }

    private static int CultureIndex(string culture)
    {
        // Every culture used in the ensemble and section texts must appear in Cultures, because
        // its position there feeds the derived ids.
        var index = Array.IndexOf(ChineseOrchestra.Cultures, culture);
        return index < 0 ? throw new InvalidOperationException($"'{culture}' isn't one of the Chinese orchestra's languages.") : index;
    }

    /// <summary>The base id with its byte at index 14 set from <paramref name="n"/>.</summary>
    private static Guid Derive(Guid baseId, byte n)
    {
        var bytes = baseId.ToByteArray();
        // Byte 14 becomes 0xA0 + n, so n = 0 gives 0xA0 and n = 5 gives 0xA5; the byte cast wraps
        // once n passes 95.
        bytes[14] = (byte)(0xA0 + n);
        return new Guid(bytes);
    }
}
