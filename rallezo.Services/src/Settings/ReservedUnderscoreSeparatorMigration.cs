/*
 * Strips a lone underscore from the three stored instrumentation separator lists inside the
 * migration's transaction. Each setting's Data holds a JSON array of strings. Read turns it into
 * an array or null, and WithoutUnderscore filters it. Only a list that got shorter is serialised
 * back into the tracked setting for the base class to save.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using rallezo.Domain;
using rallezo.Domain.Entities;

namespace rallezo.Services.Settings;

/// <summary>
/// Removes the lone underscore from a user's saved instrumentation separator settings.
///
/// A setting is skipped if it has no saved list or if its data cannot be read. It is rewritten
/// only when an underscore was actually removed.
/// </summary>
public sealed class ReservedUnderscoreSeparatorMigration : DataMigration
{
    public const string MigrationId = "underscore-not-a-separator-v1";

    public static readonly IReadOnlyList<string> SeparatorSettings =
    [
        "InstrumentationSettings.PrimaryInstrumentationSeparators",
        "InstrumentationSettings.SecondaryInstrumentationSeparators",
        "InstrumentationSettings.TertiaryInstrumentationSeparators",
    ];

    public ReservedUnderscoreSeparatorMigration(IDbContextFactory<ApplicationDbContext> contextFactory)
        : base(contextFactory)
    {
    }

    public override string Id => MigrationId;

    /// <summary>
    /// Whatever survives the migration: every separator but the underscore, or the list itself
    /// unchanged if it held no underscore.
    /// </summary>
    public static IReadOnlyList<string> WithoutUnderscore(IReadOnlyList<string> separators) =>
        separators.Any(IsUnderscore) ? [.. separators.Where(s => !IsUnderscore(s))] : separators;

    /// <summary>
    /// The separator is compared after trimming, so " _ " counts as the underscore but "__" or "_-"
    /// does not.
    /// </summary>
    private static bool IsUnderscore(string separator) =>
        separator.Trim() == "_";

    protected override async Task ApplyInTransactionAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        var settings = await context.Settings.Where(s => SeparatorSettings.Contains(s.Name)).ToListAsync(cancellationToken);

        foreach (var setting in settings)
        {
            var separators = Read(setting.Data);
            if (separators is null)
                continue;

            // WithoutUnderscore returns the same list when nothing matches, so comparing counts
            // shows whether anything was removed: ["-", " _", "."] keeps 2 of 3 and is stored as
            // ["-","."].
            var kept = WithoutUnderscore(separators);
            if (kept.Count != separators.Length)
                setting.Data = JsonSerializer.Serialize(kept.ToArray());
        }
    }

    private static string[]? Read(string? data)
    {
        try
        {
            // A stored JSON null also deserialises to null, so that setting is skipped like an
            // empty one.
            return string.IsNullOrEmpty(data) ? null : JsonSerializer.Deserialize<string[]>(data);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
