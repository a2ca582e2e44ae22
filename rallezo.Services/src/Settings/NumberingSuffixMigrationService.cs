/*
 * Folds the legacy numbering-suffix file name components into the sub-number settings inside the
 * data migration's transaction. LegacyNumberingSuffix.Convert chooses which components to drop and
 * reports whether the suffix was in use and with which separator; the rest is renumbering and two
 * setting writes.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming;
using rallezo.Services.SettingsExchange.Importing;

namespace rallezo.Services.Settings;

/// <summary>
/// Converts the legacy numbering-suffix file name components into the sub-number settings.
/// The legacy components are removed, and the remaining components in use are renumbered in
/// their existing order. If the legacy suffix was in use, the sub-number settings are turned on
/// and its separator is kept. Nothing changes when there is nothing to remove.
/// </summary>
public sealed class NumberingSuffixMigrationService : DataMigration
{
    public const string MigrationId = "numbering-suffix-to-sub-numbers-v1";

    public NumberingSuffixMigrationService(IDbContextFactory<ApplicationDbContext> contextFactory)
        : base(contextFactory)
    {
    }

    public override string Id => MigrationId;

    protected override Task ApplyInTransactionAsync(ApplicationDbContext context, CancellationToken cancellationToken) =>
        ConvertAsync(context, cancellationToken);

    private static async Task ConvertAsync(ApplicationDbContext context, CancellationToken cancellationToken)
    {
        // All components are loaded with tracking, so the removals and new display indexes are
        // saved when the base class saves, inside its transaction.
        var components = await context.FileNameComponents.ToListAsync(cancellationToken);

        var conversion = LegacyNumberingSuffix.Convert(
            components,
            c => c.Token,
            c => c.IsPunctuation,
            c => c.InUse,
            c => c.DisplayIndex);

        // Returning early still lets the base class record the migration, so it is not tried
        // again.
        if (conversion.Remove.Count == 0)
            return;

        context.FileNameComponents.RemoveRange(conversion.Remove);

        // Components not in use keep their old DisplayIndex; for example, in-use indexes 0, 2 and
        // 5, with 2 removed, become 0 and 1.
        var template = components
            .Where(c => c.InUse && !conversion.Remove.Contains(c))
            .OrderBy(c => c.DisplayIndex)
            .ToArray();

        for (var i = 0; i < template.Length; i++)
            template[i].DisplayIndex = i;

        if (conversion.WasInUse)
        {
            await SettingsImportSettingWriter.UpsertAsync(
                context, "FileSettings.SubNumberOverdubs", true, cancellationToken);
            await SettingsImportSettingWriter.UpsertAsync(
                context, "FileSettings.SubNumberSeparator", conversion.Separator, cancellationToken);
        }
    }
}
