/*
 * Turns the pagination part of an imported settings package into a plan of visible changes, and
 * then writes those values. PlanAsync loads every local Setting by name once. AddSettingChange
 * then compares each imported value with the stored one through TryReadSetting, which accepts only
 * rows whose recorded type matches. Values that differ become field changes, shown as translation
 * keys, and AddGroupPlanItem collects them into an Image group and a Pagination group. ApplyAsync
 * does not consult the plan and upserts all four values unconditionally. Both methods return
 * without effect when the package has no pagination section.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

// Pagination's value "translations" (enum -> display name, bool -> No/Yes) live here.
public sealed class PaginationImportHandler : ISettingsImportHandler
{
    public SettingsPackageContentType Domain => SettingsPackageContentType.Pagination;

    /// <summary>
    /// Fixed at 400; where this handler falls among other handlers depends on their own Order
    /// values.
    /// </summary>
    public int Order => 400;

    public async Task<SettingsImportDomainPlan> PlanAsync(SettingsImportPlanningContext context, CancellationToken cancellationToken = default)
    {
        PaginationSettingsDto? imported = context.Package.Contents.Pagination;

        if (imported is null)
        {
            // An absent pagination section yields an empty plan rather than Unchanged rows, so nothing
            // is listed for this domain.
            return new SettingsImportDomainPlan { Domain = Domain, Items = Array.Empty<SettingsImportPlanItem>() };
        }

        // Reads all settings untracked in one query, so each comparison is a dictionary lookup;
        // ToDictionaryAsync throws if two rows share a Name.
        Dictionary<string, Setting> localSettings = await context.DbContext.Settings
            .AsNoTracking()
            .ToDictionaryAsync(setting => setting.Name, cancellationToken);

        var items = new List<SettingsImportPlanItem>();

        // "GeneralSettings.RenderPdfAnotations" is stored as a general setting, but it is
        // planned and imported together with the pagination settings.
        var imageChanges = new List<SettingsImportFieldChange>();
        AddSettingChange(imageChanges, localSettings, "GeneralSettings.RenderPdfAnotations", "PdfAnnotationsInPreviewImages",
            imported.RenderPdfAnnotations, value => value ? "Yes" : "No");

        // A row is added even when imageChanges is empty, so each group is always reported, as
        // Unchanged when nothing differs.
        AddGroupPlanItem(items, "Image", imageChanges);

        var paginationChanges = new List<SettingsImportFieldChange>();
        // Each call pairs a stored setting name with a label key; the last argument maps a value
        // to the key shown for both its old and new value.
        AddSettingChange(paginationChanges, localSettings, "PaginationSettings.DefaultDisplayMode", "DefaultPaginationDisplayMode",
            imported.DefaultDisplayMode, GetDisplayModeTranslationKey);
        AddSettingChange(paginationChanges, localSettings, "PaginationSettings.DefaultImagePageSize", "DefaultInsertedImagePageSize",
            imported.DefaultImagePageSize, GetImagePageSizeTranslationKey);
        AddSettingChange(paginationChanges, localSettings, "PaginationSettings.DisplayTwoPagePartsAsTwoUp", "TwoPagePartsTwoUpDisplay",
            imported.DisplayTwoPagePartsAsTwoUp, value => value ? "Yes" : "No");

        AddGroupPlanItem(items, "Pagination", paginationChanges);

        return new SettingsImportDomainPlan
        {
            Domain = Domain,
            Items = items
        };
    }

    public async Task ApplyAsync(SettingsImportContext context, CancellationToken cancellationToken = default)
    {
        PaginationSettingsDto? imported = context.Package.Contents.Pagination;

        if (imported is null)
        {
            return;
        }

        // Every value is written even when the plan showed it unchanged; the setting names here
        // must match the ones used in PlanAsync, or the plan would describe different rows than
        // those written.
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PaginationSettings.DefaultDisplayMode", imported.DefaultDisplayMode, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PaginationSettings.DefaultImagePageSize", imported.DefaultImagePageSize, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "PaginationSettings.DisplayTwoPagePartsAsTwoUp", imported.DisplayTwoPagePartsAsTwoUp, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "GeneralSettings.RenderPdfAnotations", imported.RenderPdfAnnotations, cancellationToken);
    }

    /// <summary>
    /// Builds one plan item per group: Update with the "will change" description when any
    /// field differs, otherwise Unchanged with the "unchanged" one, and groupNameKey is always the only
    /// description parameter.
    /// </summary>
    private void AddGroupPlanItem(ICollection<SettingsImportPlanItem> items, string groupNameKey, IReadOnlyList<SettingsImportFieldChange> changes)
    {
        bool hasChanges = changes.Count > 0;
        string descriptionKey = hasChanges
            ? "SettingsImportProviderSettingsWillChange"
            : "SettingsImportProviderSettingsUnchanged";

        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = hasChanges ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
            DescriptionKey = descriptionKey,
            DescriptionParameters = [groupNameKey],
            FieldChanges = changes
        });
    }

    private static void AddSettingChange<T>(
        ICollection<SettingsImportFieldChange> changes,
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        string labelKey,
        T importedValue,
        Func<T, string> getValueTranslationKey)
    {
        // False for a missing row, a type mismatch or unparsable data, and all of these are shown
        // as having no old value.
        bool hasLocalValue = TryReadSetting(localSettings, settingName, out T? localValue);

        // An unchanged setting is still written on apply (the upsert always runs), but it
        // contributes no row to the plan.
        if (hasLocalValue && EqualityComparer<T>.Default.Equals(localValue, importedValue))
        {
            return;
        }

        // For example, a stored bool row with Data "True" and an imported false give OldValue
        // "Yes" and NewValue "No"; TranslateValues marks both strings as keys, not final text.
        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            OldValue = hasLocalValue ? getValueTranslationKey(localValue!) : null,
            NewValue = getValueTranslationKey(importedValue),
            TranslateValues = true
        });
    }

    /// <summary>
    /// Setting.Type must equal typeof(T).FullName exactly, so a row recorded under any other type
    /// name counts as absent.
    /// </summary>
    private static bool TryReadSetting<T>(IReadOnlyDictionary<string, Setting> localSettings, string settingName, out T? value)
    {
        value = default;

        if (!localSettings.TryGetValue(settingName, out Setting? setting) ||
            !string.Equals(setting.Type, typeof(T).FullName, StringComparison.Ordinal))
        {
            return false;
        }

        if (typeof(T) == typeof(bool))
        {
            // bool.TryParse ignores case, so "true" and "True" both read as true.
            if (!bool.TryParse(setting.Data, out bool parsed))
            {
                return false;
            }

            value = (T)(object)parsed;
            return true;
        }

        if (typeof(T).IsEnum)
        {
            // Enums are stored as invariant-culture integers; Enum.ToObject also accepts a number
            // that has no named member.
            if (!int.TryParse(setting.Data, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed))
            {
                return false;
            }

            value = (T)Enum.ToObject(typeof(T), parsed);
            return true;
        }

        // Only bool and enum settings can be planned, so any other T passed to AddSettingChange
        // throws here.
        throw new NotSupportedException($"Pagination planning cannot read settings of type '{typeof(T).FullName}'.");
    }

    /// <summary>
    /// Known members map to their translation keys; any other value falls back to ToString, which
    /// is the member name, or the number when undefined.
    /// </summary>
    private static string GetDisplayModeTranslationKey(PaginationDisplayMode mode) => mode switch
    {
        PaginationDisplayMode.Single => "ThumbnailsView",
        PaginationDisplayMode.Booklet => "BookletView",
        PaginationDisplayMode.Accordion => "Accordion",
        _ => mode.ToString()
    };

    /// <summary>
    /// Same fallback as the display mode: an unlisted value is shown by its ToString text.
    /// </summary>
    private static string GetImagePageSizeTranslationKey(ImagePageSize pageSize) => pageSize switch
    {
        ImagePageSize.FitToPage => "FitToPage",
        ImagePageSize.OriginalSize => "OriginalSize",
        _ => pageSize.ToString()
    };
}
