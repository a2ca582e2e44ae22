/*
 * Folds a section's duplicate print-default rows into one row with part overrides, adds a horn 1
 * override to the horn section when the old flag asks for it, then deletes that flag. ApplyAsync
 * reads the flag into a field that ApplyInTransactionAsync later uses. In the transaction, rows
 * are grouped by section and sorted by the number in their names. The first row in each group
 * keeps the new overrides, and the other numbered rows are removed.
 */
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming;
using rallezo.Services.Settings;
using Microsoft.EntityFrameworkCore;

namespace rallezo.Services.Printing;

/// <summary>
/// Moves two things out of the numbered <c>SectionPrintDefault</c> rows:
/// the global bumper-horn flag (a boolean row that was never a section's
/// defaults) and any row holding more than one part (the unique index on
/// <c>SectionId</c> could never have two of them).
/// </summary>
public sealed class PrintDefaultsPerPartSeed : DataMigration
{
    public const string SeedId = "seed-print-defaults-per-part-v1";

    private readonly ISettingsService _settingsService;

    /// <summary>
    /// Carries the setting that ApplyAsync reads into ApplyInTransactionAsync. If ApplyAsync has
    /// not run first, it stays false and no horn override is added.
    /// </summary>
    private bool _bumperHorn;

    public PrintDefaultsPerPartSeed(
        IDbContextFactory<ApplicationDbContext> contextFactory,
        ISettingsService settingsService)
        : base(contextFactory)
    {
        _settingsService = settingsService;
    }

    public override string Id => SeedId;

    protected override async Task ApplyAsync(CancellationToken cancellationToken)
    {
        // A missing setting counts as true, so the horn override is added unless the setting
        // exists and is false.
        _bumperHorn = await _settingsService.HasSettingAsync("PrintSettings.PrintBumperHorn")
            ? await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintBumperHorn")
            : true;
    }

    protected override async Task ApplyInTransactionAsync(
        ApplicationDbContext context,
        CancellationToken cancellationToken)
    {
        SectionPrintDefault? horns = null;

        List<SectionPrintDefault> defaults = await context.SectionPrintDefaults
            .Include(d => d.PartOverrides)
            .ToListAsync(cancellationToken);

        // A section with several rows keeps its lowest-numbered row; the
        // other numbered rows become part overrides on it.
        foreach (IGrouping<Guid, SectionPrintDefault> rows in defaults
            .GroupBy(d => d.SectionId)
            .Where(g => g.Count() > 1))
        {
            // Rows with no number sort as 0 and come first, and OrderBy is stable, so ties keep
            // their load order. Numbers 2, none, 1 sort as none, 1, 2: the unnumbered row is kept,
            // and 1 and 2 become overrides.
            List<(SectionPrintDefault Row, int? Number)> numbered = rows
                .Select(row => (Row: row, Number: NumberIn(row)))
                .OrderBy(r => r.Number ?? 0)
                .ToList();

            SectionPrintDefault section = numbered[0].Row;

            foreach ((SectionPrintDefault row, int? number) in numbered.Skip(1))
            {
                if (number is null)
                {
                    // Rows without a part number are left as they are.
                    continue;
                }
                var partOverride = new PartPrintOverride
                {
                    Id = Guid.NewGuid(),
                    SectionPrintDefaultId = section.Id,
                    DisplayIndex = section.PartOverrides.Count,
                    PartNumber = number,
                    InstrumentId = await SectionOwnInstrument.FindAsync(
                        context, section.SectionId, cancellationToken),
                    // Set only where the duplicate differs from the first row.
                    PaperId = row.PaperId == section.PaperId ? null : row.PaperId,
                    NumCopies = row.DefaultNumCopies == section.DefaultNumCopies
                        ? null : row.DefaultNumCopies,
                    PrintType = row.DefaultPrintType == section.DefaultPrintType
                        ? null : row.DefaultPrintType,
                    PrintPartNumbers = row.DefaultPrintPartNumbers == section.DefaultPrintPartNumbers
                        ? null : row.DefaultPrintPartNumbers,
                    DeskNumberPrefix = row.DeskNumberPrefix == section.DeskNumberPrefix
                        ? null : row.DeskNumberPrefix ?? "",
                };
                context.PartPrintOverrides.Add(partOverride);
                section.PartOverrides.Add(partOverride);
                // The row stays in the defaults list but is marked Deleted, and the horn search
                // below skips Deleted rows.
                context.SectionPrintDefaults.Remove(row);
            }
        }

        if (_bumperHorn)
        {
            horns = defaults.FirstOrDefault(d =>
                d.SectionId == Sections.HornSectionId &&
                context.Entry(d).State != EntityState.Deleted);
            // Any existing horn 1 override, old or just folded in, prevents a second one.
            if (horns is not null && !horns.PartOverrides.Any(BumperHorn.IsHorn1))
            {
                context.PartPrintOverrides.Add(
                    await BumperHorn.NewAsync(context, horns, cancellationToken));
            }
        }

        // ExecuteDeleteAsync runs at once against the database rather than at SaveChanges. The
        // setting is removed whatever its value.
        await context.Settings
            .Where(s => s.Name == "PrintSettings.PrintBumperHorn")
            .ExecuteDeleteAsync(cancellationToken);
    }

    // The section's English display name carries the number; Name is the
    // fallback.
    private static int? NumberIn(SectionPrintDefault row) =>
        NumberIn(row.DisplayNames, row.Name);

    /// <summary>
    /// Reads the part number from the English display name, or from the name
    /// when there is none.
    /// </summary>
    public static int? NumberIn(IReadOnlyDictionary<string, string> displayNames, string? name)
    {
        // A null dictionary or a missing "en" entry falls back to the name. If both are missing,
        // the label is an empty string.
        string label = displayNames?.GetValueOrDefault("en") ?? name ?? "";
        return FileService.ExtractFirstNumber(label);
    }
}
