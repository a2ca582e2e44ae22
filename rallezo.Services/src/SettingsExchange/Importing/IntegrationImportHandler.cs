/*
 * Builds an import preview for external integration settings and then writes them. PlanAsync loads
 * every stored Setting by name, reads each one back as a typed value, and compares it with the
 * package value. Each differing field becomes a sub-row under one plan item per group: ArtsVision,
 * Daniels, Zinfonia and search. ApplyAsync passes all non-credential values to
 * SettingsImportSettingWriter.UpsertAsync regardless of the plan, and writes credentials only when
 * the options and the manifest both allow it. The setting names in the two methods must stay in
 * step, or the preview will describe settings other than those written.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain.Entities;
using rallezo.Services.Integrations;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

/// <summary>
/// Imports external integration settings: ArtsVision, Daniels, Zinfonia and the default search provider. Each
/// provider is reported as a grouped item with its individual field changes as selectable sub-rows. Credentials
/// are a separate concern: they do not affect planning candidacy, the preview only notes that they are not part
/// of the package when it lacks them, and writing is governed solely by the user's sub-selection via
/// <c>ImportCredentials</c>.
/// </summary>
public sealed class IntegrationImportHandler : ISettingsImportHandler
{
    /// <inheritdoc />
    public SettingsPackageContentType Domain => SettingsPackageContentType.Integrations;

    /// <inheritdoc />
    public int Order => 300;

    /// <inheritdoc />
    public async Task<SettingsImportDomainPlan> PlanAsync(
        SettingsImportPlanningContext context,
        CancellationToken cancellationToken = default)
    {
        IntegrationSettingsDto? imported = context.Package.Contents.Integrations;

        // A package without an Integrations section yields a plan with no items, so this domain
        // shows nothing to review.
        if (imported is null)
        {
            return new SettingsImportDomainPlan
            {
                Domain = Domain,
                Items = Array.Empty<SettingsImportPlanItem>()
            };
        }

        // Loads every setting, not just integration ones, read-only and keyed by Name;
        // ToDictionaryAsync throws if two rows share a name.
        Dictionary<string, Setting> localSettings = await context.DbContext.Settings
            .AsNoTracking()
            .ToDictionaryAsync(setting => setting.Name, cancellationToken);

        var items = new List<SettingsImportPlanItem>();
        bool containsCredentials = context.Package.Manifest.ContainsCredentials;

        List<SettingsImportFieldChange> artsVisionChanges = new();

        AddSettingChange(artsVisionChanges, localSettings, "ApisSettings.HasAv", "EnableArtsVisionIntegration",
            imported.ArtsVision.Enabled, value => value ? "Yes" : "No", translateValues: true);
        AddSettingChange(artsVisionChanges, localSettings, "ApisSettings.AvBaseUrl", "BaseUrl",
            imported.ArtsVision.BaseUrl, value => value);
        // The separators are shown as a JSON array and marked preformatted, so the preview
        // displays the text as produced here rather than translating it.
        AddSettingChange(artsVisionChanges, localSettings, "ApisSettings.AvDetailSeparators", "DetailSeparators",
            imported.ArtsVision.DetailSeparators.ToArray(),
            value => JsonSerializer.Serialize(value, DisplayJsonOptions),
            isPreformatted: true);
        AddSettingChange(artsVisionChanges, localSettings, "ApisSettings.AvFallBackToMatchSectionByInstrumentName",
            "FallbackToMatchSectionByInstrumentName", imported.ArtsVision.FallBackToMatchSectionByInstrumentName,
            value => value ? "Yes" : "No", translateValues: true);

        // Captured before credential rows are added, so it tells whether any non-credential field
        // differs; AddProviderPlanItem uses it to choose between a plain change message and a
        // credentials-only one.
        bool artsVisionGeneralChanged = artsVisionChanges.Count > 0;

        // Without credentials in the package no credential rows are added, so a provider whose
        // general fields match is reported as unchanged.
        if (containsCredentials)
        {
            AddCredentialChange(artsVisionChanges, localSettings, "ApisSettings.AvApiKey", "ApiKey",
                imported.ArtsVision.ApiKey);
            AddCredentialChange(artsVisionChanges, localSettings, "ApisSettings.AvEpicId", "EpicId",
                imported.ArtsVision.EpicId);
        }

        AddProviderPlanItem(items, "ArtsVision", artsVisionChanges, artsVisionGeneralChanged);

        List<SettingsImportFieldChange> danielsChanges = new();

        AddSettingChange(danielsChanges, localSettings, "ApisSettings.HasDaniels", "EnableDanielsIntegration",
            imported.Daniels.Enabled, value => value ? "Yes" : "No", translateValues: true);

        bool danielsGeneralChanged = danielsChanges.Count > 0;

        if (containsCredentials)
        {
            AddCredentialChange(danielsChanges, localSettings, "ApisSettings.DanielsApiId", "ApiId",
                imported.Daniels.ApiId);
            AddCredentialChange(danielsChanges, localSettings, "ApisSettings.DanielsApiToken", "ApiToken",
                imported.Daniels.ApiToken);
        }

        AddProviderPlanItem(items, "DanielsOrchestralMusicOnline", danielsChanges,
            danielsGeneralChanged);

        List<SettingsImportFieldChange> zinfoniaChanges = new();

        AddSettingChange(zinfoniaChanges, localSettings, "ApisSettings.HasZinfonia", "EnableZinfoniaIntegration",
            imported.Zinfonia.Enabled, value => value ? "Yes" : "No", translateValues: true);

        bool zinfoniaGeneralChanged = zinfoniaChanges.Count > 0;

        if (containsCredentials)
        {
            AddCredentialChange(zinfoniaChanges, localSettings, "ApisSettings.ZinfoniaKey", "ZinfoniaKey",
                imported.Zinfonia.Key);
        }

        AddProviderPlanItem(items, "Zinfonia", zinfoniaChanges, zinfoniaGeneralChanged);

        List<SettingsImportFieldChange> searchChanges = new();

        // The layout enum is shown by its member name and marked for translation, so the name
        // serves as a translation key.
        AddSettingChange(searchChanges, localSettings, "ApisSettings.SearchLayout", "SearchLayout", imported.SearchLayout,
            value => value.ToString(), translateValues: true);
        // The provider is turned into the same key strings used as provider names in the group
        // items, so both read alike in the preview.
        AddSettingChange(searchChanges, localSettings, "ApisSettings.DefaultSearchProvider", "DefaultSearchProvider",
            imported.DefaultSearchProvider, GetSearchProviderTranslationKey, translateValues: true);

        // The search group has no credential fields, so its general flag is simply whether any row
        // exists.
        AddProviderPlanItem(items, "Search", searchChanges, searchChanges.Count > 0);

        // Adds a Retain-only note so the user sees why no credential rows appear anywhere in this
        // domain.
        if (!containsCredentials)
        {
            items.Add(new SettingsImportPlanItem
            {
                Domain = Domain,
                Action = SettingsImportAction.Retain,
                DescriptionKey = "SettingsImportPlanCredentialsNotIncluded"
            });
        }

        return new SettingsImportDomainPlan
        {
            Domain = Domain,
            Items = items
        };
    }

    /// <summary>
    /// Adds one group item per provider, always, even with no changes, so every provider appears in
    /// the preview. Any field row, credential or not, makes the action Update.
    /// </summary>
    private void AddProviderPlanItem(
        ICollection<SettingsImportPlanItem> items,
        string providerNameKey,
        IReadOnlyList<SettingsImportFieldChange> changes,
        bool hasGeneralChanges)
    {
        bool hasChanges = changes.Count > 0;
        // Example: if only ApiKey differs, changes holds one row and hasGeneralChanges is false,
        // so the key is SettingsImportProviderCredentialsWillChangeIfSelected; with no rows at all
        // it is SettingsImportProviderSettingsUnchanged.
        string descriptionKey = !hasChanges
            ? "SettingsImportProviderSettingsUnchanged"
            : hasGeneralChanges
                ? "SettingsImportProviderSettingsWillChange"
                : "SettingsImportProviderCredentialsWillChangeIfSelected";

        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = hasChanges ? SettingsImportAction.Update : SettingsImportAction.Retain,
            DescriptionKey = descriptionKey,
            DescriptionParameters = [providerNameKey],
            FieldChanges = changes
        });
    }

    /// <summary>
    /// Adds a field row only when the imported value differs from the stored one. A missing or
    /// unreadable stored setting counts as a difference and is shown with no old value.
    /// </summary>
    private static void AddSettingChange<T>(
        ICollection<SettingsImportFieldChange> changes,
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        string labelKey,
        T importedValue,
        Func<T, string> formatValue,
        bool translateValues = false,
        bool isPreformatted = false)
    {
        // False here covers a missing row, a stored type name that differs from T, and data that
        // fails to parse; each of these is treated as if no local value exists.
        bool hasLocalValue = TryReadSetting(localSettings, settingName, out T localValue);

        if (hasLocalValue && ValuesEqual(localValue, importedValue))
        {
            return;
        }

        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            OldValue = hasLocalValue ? formatValue(localValue) : null,
            NewValue = formatValue(importedValue),
            TranslateValues = translateValues,
            IsPreformatted = isPreformatted
        });
    }

    /// <summary>
    /// Records only that a credential differs: neither the stored nor the imported secret is copied
    /// into the row, so the preview never shows them. A missing local setting also produces a row.
    /// </summary>
    private static void AddCredentialChange(
        ICollection<SettingsImportFieldChange> changes,
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        string labelKey,
        string importedValue)
    {
        // Credentials are compared ordinally, so a change in letter case alone counts as a
        // difference.
        if (TryReadSetting(localSettings, settingName, out string localValue) &&
            string.Equals(localValue, importedValue, StringComparison.Ordinal))
        {
            return;
        }

        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            IsCredential = true
        });
    }

    /// <summary>
    /// The default comparer treats arrays as equal only when they are the same instance, so two
    /// separate arrays with equal contents would always look changed. String arrays are therefore
    /// compared element by element, in order and ordinally.
    /// </summary>
    private static bool ValuesEqual<T>(T localValue, T importedValue)
    {
        if (localValue is string[] localArray && importedValue is string[] importedArray)
        {
            return localArray.AsSpan().SequenceEqual(importedArray, StringComparer.Ordinal);
        }

        return EqualityComparer<T>.Default.Equals(localValue, importedValue);
    }

    /// <summary>
    /// Reads the typed local value of a stored setting. The reader only accepts the string, boolean, enum and
    /// string array settings used by this handler, and throws for any other type.
    /// </summary>
    private static bool TryReadSetting<T>(
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        out T value)
    {
        value = default!;

        // The stored Type must match the full CLR name of T exactly, for example System.Boolean
        // for bool, before the data is parsed.
        if (!localSettings.TryGetValue(settingName, out Setting? setting) ||
            !string.Equals(setting.Type, typeof(T).FullName, StringComparison.Ordinal))
        {
            return false;
        }

        if (typeof(T) == typeof(string))
        {
            value = (T)(object)setting.Data;
            return true;
        }

        if (typeof(T) == typeof(bool))
        {
            // Booleans are parsed from their text form, and data that does not parse is treated as
            // absent.
            if (!bool.TryParse(setting.Data, out bool boolValue))
            {
                return false;
            }

            value = (T)(object)boolValue;
            return true;
        }

        if (typeof(T).IsEnum)
        {
            // Enums are read from integer text with invariant culture. Enum.ToObject also accepts
            // a number that matches no defined member and does not fail on it.
            if (!int.TryParse(setting.Data, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int intValue))
            {
                return false;
            }

            value = (T)Enum.ToObject(typeof(T), intValue);
            return true;
        }

        if (typeof(T) == typeof(string[]))
        {
            try
            {
                // JSON null deserializes to null here; it is treated as absent, the same as
                // malformed JSON caught below.
                string[]? arrayValue = JsonSerializer.Deserialize<string[]>(setting.Data);

                if (arrayValue is null)
                {
                    return false;
                }

                value = (T)(object)arrayValue;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        // Reached only for a type that has no branch above, which means a new setting type was
        // added to planning without a matching reader.
        throw new NotSupportedException(
            $"Import planning cannot read settings of type '{typeof(T).FullName}'.");
    }

    /// <summary>
    /// Maps each provider to a translation key. Daniels maps to DanielsOrchestralMusicOnline,
    /// matching its group name, and any value not listed falls back to its member name.
    /// </summary>
    private static string GetSearchProviderTranslationKey(LibraryDatabaseType provider) =>
        provider switch
        {
            LibraryDatabaseType.None => nameof(LibraryDatabaseType.None),
            LibraryDatabaseType.ArtsVision => "ArtsVision",
            LibraryDatabaseType.Daniels => "DanielsOrchestralMusicOnline",
            LibraryDatabaseType.Zinfonia => "Zinfonia",
            _ => provider.ToString()
        };

    /// <summary>
    /// Serializes setting values for display without escaping non-ASCII characters.
    /// </summary>
    private static readonly JsonSerializerOptions DisplayJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <inheritdoc />
    public async Task ApplyAsync(
        SettingsImportContext context,
        CancellationToken cancellationToken = default)
    {
        IntegrationSettingsDto? imported = context.Package.Contents.Integrations;

        // With no Integrations section nothing is written, matching the empty plan.
        if (imported is null)
        {
            return;
        }

        // Non-credential settings are passed to the writer without checking the plan, so unchanged
        // values are sent as well.
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.HasAv", imported.ArtsVision.Enabled,
            cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.AvBaseUrl",
            imported.ArtsVision.BaseUrl, cancellationToken);
        // ToArray passes a string array, the same type the planner reads back and compares for
        // this setting.
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.AvDetailSeparators",
            imported.ArtsVision.DetailSeparators.ToArray(), cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext,
            "ApisSettings.AvFallBackToMatchSectionByInstrumentName",
            imported.ArtsVision.FallBackToMatchSectionByInstrumentName, cancellationToken);

        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.HasDaniels", imported.Daniels.Enabled,
            cancellationToken);

        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.HasZinfonia",
            imported.Zinfonia.Enabled, cancellationToken);

        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.SearchLayout", imported.SearchLayout,
            cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.DefaultSearchProvider",
            imported.DefaultSearchProvider, cancellationToken);

        // Credentials are written only when the user chose to import them and the manifest says
        // the package carries them; otherwise existing local credentials are left as they are.
        if (!context.Options.ImportCredentials || !context.Package.Manifest.ContainsCredentials)
        {
            return;
        }

        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.AvApiKey",
            imported.ArtsVision.ApiKey, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.AvEpicId",
            imported.ArtsVision.EpicId, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.DanielsApiId",
            imported.Daniels.ApiId, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.DanielsApiToken",
            imported.Daniels.ApiToken, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "ApisSettings.ZinfoniaKey",
            imported.Zinfonia.Key, cancellationToken);
    }
}
