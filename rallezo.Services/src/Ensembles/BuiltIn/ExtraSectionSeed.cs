/*
 * Creates the extra-role family and adds one extra section each to the symphony orchestra, placed
 * at its strings, and to the brass band, placed at the end; the instrument seed runs afterwards.
 * ChineseOrchestraSeed also calls AddSectionAsync, so it runs inside that migration's transaction
 * as well. Place shifts the tracked sections it receives, and AddSectionAsync saves those shifts
 * together with the new section.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.Settings;

namespace rallezo.Services.Ensembles.BuiltIn;

/// <summary>
/// Adds the built-in extra section and its family. The orchestra and the brass band
/// each get one.
/// </summary>
public sealed class ExtraSectionSeed : DataMigration
{
    public const string SeedId = "seed-extra-sections-v1";

    private readonly SeedService _seedService;

    public ExtraSectionSeed(IDbContextFactory<ApplicationDbContext> contextFactory, SeedService seedService)
        : base(contextFactory) => _seedService = seedService;

    public override string Id => SeedId;

    protected override async Task ApplyInTransactionAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        await AddFamilyAsync(context, cancellationToken);
        await AddSectionAsync(context, BuiltInEnsembles.SymphonyOrchestraId, ExtraSection.OrchestraSectionId, true, cancellationToken);
        await AddSectionAsync(context, BrassBand.EnsembleId, ExtraSection.BrassBandSectionId, false, cancellationToken);
        await _seedService.SeedInstrumentsFromXmlAsync(context);
    }

    private static async Task AddFamilyAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // Skipping an existing family lets the step run again without adding duplicate family
        // names.
        if (await context.Families.AnyAsync(f => f.Id == Families.ExtraFamilyId, cancellationToken))
        {
            return;
        }

        var next = await context.Families.MaxAsync(f => (int?)f.DisplayIndex, cancellationToken);
        context.Families.Add(new Family { Id = Families.ExtraFamilyId, Name = "Extra", DisplayIndex = next.GetValueOrDefault(-1) + 1 });
        context.FamilyNames.AddRange(ExtraSection.FamilyNames(Families.ExtraFamilyId));

        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Adds the extra section to an ensemble, placed at the strings when <paramref name="beforeStrings"/>,
    /// otherwise at the end, and numbered after all the ensemble's other sections. Does nothing when the
    /// ensemble is missing or <paramref name="sectionId"/> or another extra section of the ensemble already exists.
    /// </summary>
    internal static async Task AddSectionAsync(ApplicationDbContext context, Guid ensembleId, Guid sectionId, bool beforeStrings, CancellationToken cancellationToken)
    {
        // Nothing is added when the ensemble is missing or already has an extra-role section under
        // any id, which keeps each ensemble to one extra section.
        if (!await context.Ensembles.AnyAsync(e => e.Id == ensembleId, cancellationToken) ||
            await context.Sections.AnyAsync(s => s.Id == sectionId || (s.EnsembleId == ensembleId && s.Role == SectionRole.Extra), cancellationToken))
        {
            return;
        }

        // Loaded with tracking, so the display-index shifts that Place makes are saved by
        // SaveChangesAsync below.
        var sections = await context.Sections.Where(s => s.EnsembleId == ensembleId).ToListAsync(cancellationToken);
        var (displayIndex, number) = Place(sections, beforeStrings);

        var section = new Section
        {
            Id = sectionId,
            LegacyName = "Extra",
            EnsembleId = ensembleId,
            FamilyId = Families.ExtraFamilyId,
            Role = SectionRole.Extra,
            SectionDisplayIndex = displayIndex,
            SectionWithinOrchestraIndex = number,
            SectionNamingGroupId = await SectionNamingGroupService.DefaultGroupIdAsync(context, ensembleId, cancellationToken),
            IsBuiltIn = true
        };
        ExtraSection.AddTexts(section);
        context.Sections.Add(section);

        await SectionsService.AddPrintDefaultAsync(context, section);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Where the new section goes: at the first strings section when <paramref name="beforeStrings"/> and there
    /// is one, otherwise at the end; and its number after all the ensemble's other sections.
    /// </summary>
    internal static (int DisplayIndex, int Number) Place(IReadOnlyCollection<Section> sections, bool beforeStrings)
    {
        // The strings section is found by family, not by role, and only the one with the lowest
        // SectionDisplayIndex counts.
        var strings = beforeStrings
            ? sections.Where(s => s.FamilyId == Families.StringsFamilyId).OrderBy(s => s.SectionDisplayIndex).FirstOrDefault()
            : null;

        // Example: with display indices 0 to 4 and strings at 2, beforeStrings gives 2; with no
        // strings section, or with beforeStrings false, the result is 5; an empty ensemble gives
        // 0.
        var displayIndex = strings?.SectionDisplayIndex ?? (sections.Count == 0 ? 0 : sections.Max(s => s.SectionDisplayIndex) + 1);

        // The sections from there on move one place down.
        foreach (var section in sections.Where(s => strings is not null && s.SectionDisplayIndex >= displayIndex))
        {
            section.SectionDisplayIndex++;
        }

        // The number ignores placement: when the highest SectionWithinOrchestraIndex is 9, the new
        // section gets 10 even when it is shown before the strings.
        return (displayIndex, sections.Count == 0 ? 0 : sections.Max(s => s.SectionWithinOrchestraIndex) + 1);
    }
}
