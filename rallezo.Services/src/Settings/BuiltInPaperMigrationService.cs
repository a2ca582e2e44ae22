/*
 * Runs as a data migration that folds older, unkeyed copies of standard paper sizes into fixed
 * built-in rows. For each built-in definition it finds the canonical row by fixed Id or key and a
 * legacy lookalike by kind or name plus size. It stamps the key, builds the canonical row from the
 * legacy one if absent, ORs in the legacy capability flags, repoints print configurations, section
 * defaults and part overrides, and deletes the legacy row. One in-memory list of papers is shared
 * across all definitions and kept in step with the context.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;

namespace rallezo.Services.Settings;

public sealed class BuiltInPaperMigrationService(IDbContextFactory<ApplicationDbContext> contextFactory)
    : DataMigration(contextFactory)
{
    public const string MigrationId = "built-in-paper-identities-v1";

    public override string Id => MigrationId;

    protected override Task ApplyInTransactionAsync(
        ApplicationDbContext context,
        CancellationToken cancellationToken) =>
        MigrateLegacyBuiltInPapersAsync(context, cancellationToken);

    private static async Task MigrateLegacyBuiltInPapersAsync(
        ApplicationDbContext context,
        CancellationToken cancellationToken)
    {
        // Loaded once and reused for every definition; later steps add and remove entries, so each
        // definition sees the rows left by the one before.
        var papers = await context.Papers.ToListAsync(cancellationToken);
        foreach (var definition in BuiltInPapers.All)
        {
            await MigratePaperAsync(context, papers, definition, cancellationToken);
        }
    }

    private static async Task MigratePaperAsync(
        ApplicationDbContext context,
        List<PaperUse> papers,
        PaperDefinition definition,
        CancellationToken cancellationToken)
    {
        // A row counts as canonical if it already has the definition's fixed Id or its built-in
        // key; if both kinds exist, the first in list order wins.
        var canonicalPaper = papers.FirstOrDefault(paper =>
            paper.Id == definition.Id || paper.BuiltInKey == definition.BuiltInKey);
        var legacyPaper = FindLegacyBuiltInPaper(papers, definition, canonicalPaper?.Id);
        if (canonicalPaper is null && legacyPaper is null)
        {
            return;
        }

        // A canonical row with no lookalike only needs its key stamped, e.g. a row found by Id
        // whose key was still null.
        if (canonicalPaper is not null && legacyPaper is null)
        {
            canonicalPaper.BuiltInKey = definition.BuiltInKey;
            return;
        }

        if (canonicalPaper is not null && legacyPaper is not null && canonicalPaper.Id == legacyPaper.Id)
        {
            canonicalPaper.BuiltInKey = definition.BuiltInKey;
            return;
        }

        // No canonical row yet: the legacy row's data seeds a new one under the fixed Id, and it
        // is added to the shared list so later definitions can see it.
        if (canonicalPaper is null && legacyPaper is not null)
        {
            canonicalPaper = CreateCanonicalPaperFromLegacy(definition, legacyPaper);
            context.Papers.Add(canonicalPaper);
            papers.Add(canonicalPaper);
        }

        if (canonicalPaper is null || legacyPaper is null)
        {
            return;
        }

        // Saved before the bulk updates because ExecuteUpdateAsync writes straight to the
        // database, outside the change tracker, so the canonical row must already exist for the
        // repointed PaperId values.
        MergeLegacyConfigurationIntoCanonical(canonicalPaper, legacyPaper, definition);
        await context.SaveChangesAsync(cancellationToken);

        // These three updates move every reference off the legacy row, so removing it afterwards
        // leaves nothing pointing at it.
        await context.PrintConfigurations
            .Where(configuration => configuration.PaperId == legacyPaper.Id)
            .ExecuteUpdateAsync(setters =>
                setters.SetProperty(configuration => configuration.PaperId, canonicalPaper.Id), cancellationToken);

        await context.SectionPrintDefaults
            .Where(sectionDefault => sectionDefault.PaperId == legacyPaper.Id)
            .ExecuteUpdateAsync(setters =>
                setters.SetProperty(sectionDefault => sectionDefault.PaperId, canonicalPaper.Id), cancellationToken);

        await context.PartPrintOverrides
            .Where(partOverride => partOverride.PaperId == legacyPaper.Id)
            .ExecuteUpdateAsync(setters =>
                setters.SetProperty(partOverride => partOverride.PaperId, canonicalPaper.Id), cancellationToken);

        // The deletion is only tracked here and is written by a later SaveChangesAsync on this
        // context; it also leaves the shared list so no later definition matches it.
        context.Papers.Remove(legacyPaper);
        papers.Remove(legacyPaper);
    }

    private static PaperUse? FindLegacyBuiltInPaper(
        IEnumerable<PaperUse> papers,
        PaperDefinition definition,
        Guid? canonicalPaperId)
    {
        // Candidates exclude the canonical row, anything already holding the fixed Id or a
        // built-in key, and papers marked custom.
        var candidates = papers.Where(paper =>
            paper.Id != canonicalPaperId &&
            paper.Id != definition.Id &&
            paper.BuiltInKey is null &&
            !paper.IsCustom);
        // Definitions with a real PaperKind match on kind plus size; Custom ones such as SRA3 or
        // B4 (JIS) share one kind, so they match on normalized name plus size. Sizes compare width
        // to width, so a rotated 450 x 320 copy of SRA3 is not matched.
        return definition.PaperKind != PaperKind.Custom
            ? candidates.FirstOrDefault(paper =>
                paper.PaperKind == definition.PaperKind && DimensionsMatch(paper.WidthMm, paper.HeightMm, definition.WidthMm, definition.HeightMm))
            : candidates.FirstOrDefault(paper =>
                NamesMatch(paper.Name, definition.Name) &&
                DimensionsMatch(paper.WidthMm, paper.HeightMm, definition.WidthMm, definition.HeightMm));
    }

    /// <summary>
    /// Takes the name, size, kind, type and capability flags from the legacy row rather than the
    /// definition, so user edits survive; only Id, key and IsCustom come from the built-in side.
    /// </summary>
    private static PaperUse CreateCanonicalPaperFromLegacy(PaperDefinition definition, PaperUse legacyPaper) =>
        new()
        {
            Id = definition.Id,
            BuiltInKey = definition.BuiltInKey,
            Name = legacyPaper.Name,
            WidthMm = legacyPaper.WidthMm,
            HeightMm = legacyPaper.HeightMm,
            PaperKind = legacyPaper.PaperKind,
            PaperType = legacyPaper.PaperType,
            IsCustom = false,
            Single = legacyPaper.Single,
            DoubleLong = legacyPaper.DoubleLong,
            DoubleShort = legacyPaper.DoubleShort,
            TwoUp = legacyPaper.TwoUp,
            Booklet = legacyPaper.Booklet
        };

    /// <summary>
    /// Flags are ORed, so a capability enabled on either row stays enabled: canonical Booklet false
    /// and legacy Booklet true gives true. Name and size are left unchanged.
    /// </summary>
    private static void MergeLegacyConfigurationIntoCanonical(
        PaperUse canonicalPaper,
        PaperUse legacyPaper,
        PaperDefinition definition)
    {
        canonicalPaper.BuiltInKey = definition.BuiltInKey;
        canonicalPaper.IsCustom = false;
        canonicalPaper.Single |= legacyPaper.Single;
        canonicalPaper.DoubleLong |= legacyPaper.DoubleLong;
        canonicalPaper.DoubleShort |= legacyPaper.DoubleShort;
        canonicalPaper.TwoUp |= legacyPaper.TwoUp;
        canonicalPaper.Booklet |= legacyPaper.Booklet;
    }

    private static bool NamesMatch(string left, string right) =>
        string.Equals(NormalizeName(left), NormalizeName(right), StringComparison.Ordinal);

    /// <summary>
    /// Upper-cases and removes all whitespace, so " sra 3 " and "SRA3" both become "SRA3" and
    /// compare equal.
    /// </summary>
    private static string NormalizeName(string value) =>
        string.Concat(value.Trim().ToUpperInvariant().Where(character => !char.IsWhiteSpace(character)));

    /// <summary>
    /// Tolerance is 0.01 mm per side: 215.905 matches 215.9, but 216 does not.
    /// </summary>
    private static bool DimensionsMatch(double widthA, double heightA, double widthB, double heightB) =>
        Math.Abs(widthA - widthB) <= 0.01 && Math.Abs(heightA - heightB) <= 0.01;
}
