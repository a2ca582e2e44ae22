/*
 * Plans and applies the pagination part of an imported settings package against the stored
 * settings rows. PlanAsync loads every setting once by name, then compares four imported values
 * with the stored ones through AddSettingChange. TryReadSetting decodes each stored string
 * according to its recorded type. The differences are grouped into an "Image" item and a
 * "Pagination" item, and each item is marked Update or Unchanged. ApplyAsync writes all four
 * values regardless of what planning found. When the package has no pagination section, planning
 * returns no items and applying writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

public sealed class PaginationImportHandler
    : ISettingsImportHandler
{
    public SettingsPackageContentType Domain =>
        SettingsPackageContentType.Pagination;

    public int Order =>
        400;

    public async Task<SettingsImportDomainPlan> PlanAsync(
        SettingsImportPlanningContext context,
        CancellationToken cancellationToken = default)
    {
        var importedPagination = context.Package.Contents.Pagination;

        // With no section the plan holds an empty item list rather than two Unchanged groups, so
        // nothing is shown for this domain.
        if (importedPagination == null)
        {
            return new SettingsImportDomainPlan
            {
                Domain = Domain,
                Items = []
            };
        }

        // No-tracking is enough because planning only reads. ToDictionaryAsync throws on duplicate
        // keys, so setting names must be unique for planning to succeed.
        Dictionary<string, Setting> localSettings =
            await context
                .DbContext
                .Settings
                .AsNoTracking()
                .ToDictionaryAsync(
                    setting => setting.Name,
                    cancellationToken
                );

        List<SettingsImportPlanItem> items = [];
        var imageChanges = new List<SettingsImportFieldChange>();

        // This general-settings key is reported under the Image group, although ApplyAsync writes
        // it together with the pagination keys.
        AddSettingChange(
            imageChanges,
            localSettings,
            "GeneralSettings.RenderPdfAnotations",
            "PdfAnnotationsInPreviewImages",
            importedPagination.RenderPdfAnnotations,
            value => value ? "Yes" : "No"
        );

        // The group name key becomes the single description parameter of the plan item.
        AddGroupPlanItem(
            items,
            "Image",
            imageChanges
        );

        var paginationChanges = new List<SettingsImportFieldChange>();

        AddSettingChange(
            paginationChanges,
            localSettings,
            "PaginationSettings.DefaultDisplayMode",
            "DefaultPaginationDisplayMode",
            importedPagination.DefaultDisplayMode,
            GetDisplayModeTranslationKey
        );

        AddSettingChange(
            paginationChanges,
            localSettings,
            "PaginationSettings.DefaultImagePageSize",
            "DefaultInsertedImagePageSize",
            importedPagination.DefaultImagePageSize,
            GetImagePageSizeTranslationKey
        );

        AddSettingChange(
            paginationChanges,
            localSettings,
            "PaginationSettings.DisplayTwoPagePartsAsTwoUp",
            "TwoPagePartsTwoUpDisplay",
            importedPagination.DisplayTwoPagePartsAsTwoUp,
            value => value ? "Yes" : "No"
        );

        AddGroupPlanItem(
            items,
            "Pagination",
            paginationChanges
        );

        return new SettingsImportDomainPlan
        {
            Domain = Domain,
            Items = items
        };
    }

    public async Task ApplyAsync(
        SettingsImportContext context,
        CancellationToken cancellationToken = default)
    {
        var importedPagination = context.Package.Contents.Pagination;

        if (importedPagination == null)
        {
            return;
        }

        // Every value is upserted even when planning found it equal to the stored one. The writes
        // run one after another in this order.
        await SettingsImportSettingWriter.UpsertAsync(
            context.DbContext,
            "PaginationSettings.DefaultDisplayMode",
            importedPagination.DefaultDisplayMode,
            cancellationToken
        );

        await SettingsImportSettingWriter.UpsertAsync(
            context.DbContext,
            "PaginationSettings.DefaultImagePageSize",
            importedPagination.DefaultImagePageSize,
            cancellationToken
        );

        await SettingsImportSettingWriter.UpsertAsync(
            context.DbContext,
            "PaginationSettings.DisplayTwoPagePartsAsTwoUp",
            importedPagination.DisplayTwoPagePartsAsTwoUp,
            cancellationToken
        );

        await SettingsImportSettingWriter.UpsertAsync(
            context.DbContext,
            "GeneralSettings.RenderPdfAnotations",
            importedPagination.RenderPdfAnnotations,
            cancellationToken
        );
    }

    private void AddGroupPlanItem(
        ICollection<SettingsImportPlanItem> items,
        string groupNameKey,
        IReadOnlyList<SettingsImportFieldChange> changes)
    {
        // For example, if the stored annotation flag already matches the imported one, the Image
        // list is empty and its item is Unchanged with no field changes.
        var willChange = changes.Count > 0;

        items.Add(
            new SettingsImportPlanItem
            {
                Domain = Domain,
                Action = willChange
                    ? SettingsImportAction.Update
                    : SettingsImportAction.Unchanged,
                DescriptionKey = willChange
                    ? "SettingsImportProviderSettingsWillChange"
                    : "SettingsImportProviderSettingsUnchanged",
                DescriptionParameters = [groupNameKey],
                FieldChanges = changes
            }
        );
    }

    /// <summary>
    /// A change is recorded when no readable stored value exists or when the stored value differs
    /// from the imported one. For example, stored "False" against imported true gives OldValue "No"
    /// and NewValue "Yes". A missing or unreadable row gives a null OldValue.
    /// </summary>
    private static void AddSettingChange<T>(
        ICollection<SettingsImportFieldChange> changes,
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        string labelKey,
        T importedValue,
        Func<T, string> getValueTranslationKey)
    {
        var hasLocalValue =
            TryReadSetting(
                localSettings,
                settingName,
                out T localValue
            );

        if (
            hasLocalValue &&
            EqualityComparer<T>.Default.Equals(
                localValue,
                importedValue
            )
        )
        {
            return;
        }

        changes.Add(
            new SettingsImportFieldChange
            {
                LabelKey = labelKey,
                OldValue = hasLocalValue
                    ? getValueTranslationKey(localValue)
                    : null,
                NewValue = getValueTranslationKey(
                    importedValue
                ),
                TranslateValues = true
            }
        );
    }

    /// <summary>
    /// The row's Type must equal the CLR full name of T exactly, such as "System.Boolean" for bool.
    /// A row whose type does not match is treated like a missing one.
    /// </summary>
    private static bool TryReadSetting<T>(
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        out T value)
    {
        value = default!;

        if (
            !localSettings.TryGetValue(
                settingName,
                out var setting
            ) ||
            !string.Equals(
                setting.Type,
                typeof(T).FullName,
                System.StringComparison.Ordinal
            )
        )
        {
            return false;
        }

        if (typeof(T) == typeof(bool))
        {
            // bool.TryParse accepts "True" or "false" in any letter case. Any other text counts as
            // no local value, so the field is listed as a change with no old value.
            if (
                !bool.TryParse(
                    setting.Data,
                    out var boolValue
                )
            )
            {
                return false;
            }

            value = (T)(object)boolValue;
            return true;
        }

        if (typeof(T).IsEnum)
        {
            // Enums are stored as invariant integer text, for example "1", which maps to the
            // member whose value is 1.
            if (
                !int.TryParse(
                    setting.Data,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var numericValue
                )
            )
            {
                return false;
            }

            // Enum.ToObject does not check that the number names a defined member. An undefined
            // value still compares normally and is later shown as its number through ToString.
            value = (T)System.Enum.ToObject(
                typeof(T),
                numericValue
            );

            return true;
        }

        // PlanAsync only passes bool and enum types here, so this is reached only if another value
        // type is added to the plan.
        throw new System.NotSupportedException(
            $"Pagination planning cannot read settings of type '{typeof(T).FullName}'."
        );
    }

    /// <summary>
    /// Members without a mapping fall back to their enum name as the translation key.
    /// </summary>
    private static string GetDisplayModeTranslationKey(
        PaginationDisplayMode mode)
    {
        return mode switch
        {
            PaginationDisplayMode.Thumbnails =>
                "ThumbnailsView",

            PaginationDisplayMode.Booklet =>
                "BookletView",

            PaginationDisplayMode.Accordion =>
                "Accordion",

            _ => mode.ToString()
        };
    }

    /// <summary>
    /// Page sizes without a mapping likewise use their enum name as the key.
    /// </summary>
    private static string GetImagePageSizeTranslationKey(
        ImagePageSize pageSize)
    {
        return pageSize switch
        {
            ImagePageSize.FitToPage =>
                "FitToPage",

            ImagePageSize.Original =>
                "OriginalSize",

            _ => pageSize.ToString()
        };
    }
}
