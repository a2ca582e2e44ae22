/*
 * Moves older built-in paper rows onto fixed identities from BuiltInPapers, once per database, and
 * records that it did so in AppliedDataMigrations. RunOnceAsync checks for the marker, opens a
 * transaction, checks again, then goes through every definition in BuiltInPapers.All. For each one
 * it looks up a canonical row (matching Id or BuiltInKey) and a legacy row (no key, not custom,
 * same kind or same name, and same size). It then either tags the canonical row, or creates the
 * canonical row and merges the legacy one into it. A merge moves PrintConfigurations and
 * SectionPrintDefaults over to the canonical Id and deletes the legacy row. One list of papers,
 * loaded once, is shared by all the definitions and kept in step with each add and remove.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Helpers;

namespace rallezo.Services.Settings;

public sealed class BuiltInPaperMigrationService
{
    /// <summary>
    /// This value is the key written to AppliedDataMigrations, so changing it makes the migration
    /// run again on databases that already applied it.
    /// </summary>
    public const string MigrationId = "built-in-paper-identities-v1";

    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

    public BuiltInPaperMigrationService(IDbContextFactory<ApplicationDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task RunOnceAsync(CancellationToken cancellationToken = default)
    {
        await using ApplicationDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // A cheap untracked check outside any transaction, so most startups return without opening
        // one.
        bool alreadyApplied = await context.AppliedDataMigrations
            .AsNoTracking()
            .AnyAsync(migration => migration.Id == MigrationId, cancellationToken);
        if (alreadyApplied)
        {
            return;
        }

        // The bulk updates and every SaveChangesAsync below use this context's connection, so they
        // all fall inside this transaction.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            // The marker is read again inside the transaction, so a marker committed after the
            // first check still stops this run.
            alreadyApplied = await context.AppliedDataMigrations
                .AnyAsync(migration => migration.Id == MigrationId, cancellationToken);
            if (alreadyApplied)
            {
                await transaction.RollbackAsync(cancellationToken);
                return;
            }

            // Changes from the merges and the marker row are committed together; if anything
            // throws, the catch rolls everything back, no marker is written, and the next run
            // starts over.
            await MigrateLegacyBuiltInPapersAsync(context, cancellationToken);
            context.AppliedDataMigrations.Add(new AppliedDataMigration
            {
                Id = MigrationId,
                AppliedUtc = DateTime.UtcNow,
                ApplicationVersion = ApplicationVersionHelper.GetFormattedVersionNumber()
            });
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    private static async Task MigrateLegacyBuiltInPapersAsync(
        ApplicationDbContext context,
        CancellationToken cancellationToken)
    {
        // Loads every paper row with tracking. The list is updated on each add and remove, so
        // later definitions neither pick a row already deleted nor miss one just created.
        var papers = await context.Papers.ToListAsync(cancellationToken);

        foreach (PaperDefinition definition in BuiltInPapers.All)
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
        // The first row matching either the fixed Id or the built-in key wins.
        PaperUse? canonicalPaper = papers.FirstOrDefault(paper => paper.Id == definition.Id ||
                                                                  paper.BuiltInKey == definition.BuiltInKey);
        // The canonical row's Id is passed in so the same row can't also be picked as the legacy
        // one.
        PaperUse? legacyPaper = FindLegacyBuiltInPaper(papers, definition, canonicalPaper?.Id);

        if (canonicalPaper is null && legacyPaper is null)
        {
            return;
        }

        // Only a canonical row exists: it just gets its key set, which takes effect at the final
        // save.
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

        // Only a legacy row exists: a canonical row is created from it, and the code goes on to
        // the merge below. The merge then changes no flags, because the flags were copied.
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

        // The canonical row has to be saved before the bulk updates, because ExecuteUpdateAsync
        // writes straight to the database and skips the change tracker. The foreign keys it sets
        // must point at a row that already exists.
        MergeLegacyConfigurationIntoCanonical(canonicalPaper, legacyPaper, definition);
        await context.SaveChangesAsync(cancellationToken);

        // Moves every print configuration that pointed at the legacy row over to the canonical
        // row.
        await context.PrintConfigurations
            .Where(configuration => configuration.PaperId == legacyPaper.Id)
            .ExecuteUpdateAsync(
                setters => setters.SetProperty(configuration => configuration.PaperId, canonicalPaper.Id),
                cancellationToken);

        await context.SectionPrintDefaults
            .Where(sectionDefault => sectionDefault.PaperId == legacyPaper.Id)
            .ExecuteUpdateAsync(
                setters => setters.SetProperty(sectionDefault => sectionDefault.PaperId, canonicalPaper.Id),
                cancellationToken);

        // This only marks the row for deletion. The delete runs at the next SaveChangesAsync,
        // either a later definition's merge save or the final save in RunOnceAsync, after the
        // references above have moved.
        context.Papers.Remove(legacyPaper);
        papers.Remove(legacyPaper);
    }

    private static PaperUse? FindLegacyBuiltInPaper(
        IEnumerable<PaperUse> papers,
        PaperDefinition definition,
        Guid? canonicalPaperId)
    {
        // Candidates exclude the canonical row, the definition's fixed Id, rows that already have
        // a key, and custom papers.
        IEnumerable<PaperUse> candidates = papers.Where(paper =>
            paper.Id != canonicalPaperId &&
            paper.Id != definition.Id &&
            paper.BuiltInKey is null &&
            !paper.IsCustom);

        // Definitions with a known PaperKind match on kind and size; Unknown ones match on
        // normalized name and size. For example, a legacy row named "b4 (jis)" at 257×364 matches
        // B4Jis. Width is compared with width only, so a row stored with its sides swapped never
        // matches.
        return definition.PaperKind != PaperKind.Unknown
            ? candidates.FirstOrDefault(paper =>
                paper.PaperKind == definition.PaperKind &&
                DimensionsMatch(paper.WidthMm, paper.HeightMm, definition.WidthMm, definition.HeightMm))
            : candidates.FirstOrDefault(paper =>
                NamesMatch(paper.Name, definition.Name) &&
                DimensionsMatch(paper.WidthMm, paper.HeightMm, definition.WidthMm, definition.HeightMm));
    }

    private static PaperUse CreateCanonicalPaperFromLegacy(PaperDefinition definition, PaperUse legacyPaper)
    {
        // Name, size, kind, type and usage flags come from the legacy row, not from the
        // definition; only Id and key come from the definition.
        return new PaperUse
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
    }

    private static void MergeLegacyConfigurationIntoCanonical(
        PaperUse canonicalPaper,
        PaperUse legacyPaper,
        PaperDefinition definition)
    {
        // Flags are ORed, so a usage turned on in either row stays on and none is turned off. For
        // example, canonical Single=false with legacy Single=true gives true.
        canonicalPaper.BuiltInKey = definition.BuiltInKey;
        canonicalPaper.IsCustom = false;
        canonicalPaper.Single |= legacyPaper.Single;
        canonicalPaper.DoubleLong |= legacyPaper.DoubleLong;
        canonicalPaper.DoubleShort |= legacyPaper.DoubleShort;
        canonicalPaper.TwoUp |= legacyPaper.TwoUp;
        canonicalPaper.Booklet |= legacyPaper.Booklet;
    }

    private static bool NamesMatch(string left, string right)
    {
        // Ordinal comparison after normalizing both sides, so case and whitespace are ignored but
        // punctuation still counts.
        return string.Equals(NormalizeName(left), NormalizeName(right), StringComparison.Ordinal);
    }

    private static string NormalizeName(string value)
    {
        // Uppercases with the invariant culture and drops every whitespace character, not only the
        // ends; for example " 8.5\" x 11\" " becomes 8.5"X11".
        return string.Join(
            string.Empty,
            value.Trim().ToUpperInvariant().Where(character => !char.IsWhiteSpace(character)));
    }

    private static bool DimensionsMatch(double widthA, double heightA, double widthB, double heightB)
    {
        // Inclusive 0.01 mm tolerance on each side: 215.9 against 215.905 matches, but 210 against
        // 210.02 does not.
        return Math.Abs(widthA - widthB) <= 0.01 && Math.Abs(heightA - heightB) <= 0.01;
    }
}
