/*
 * Compares an imported filename configuration with the local database and then replaces it as one
 * unit. PlanAsync loads local settings and components without tracking and builds one plan item
 * for each scalar setting, one for each of the two component settings and one for the whole
 * component layout; duplicate component Ids become a plan error. ApplyAsync repeats the duplicate
 * check as an exception, deletes every stored component, adds the imported ones and writes the
 * same ten setting names that planning compared. Both methods return at once when the package
 * carries no file naming section.
 */
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange.Importing;

/// <summary>
/// Imports the complete filename configuration as one domain.
/// </summary>
public sealed partial class FileNamingImportHandler : ISettingsImportHandler
{
    private static readonly JsonSerializerOptions DisplayJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public SettingsPackageContentType Domain => SettingsPackageContentType.FileNaming;

    public int Order => 100;

    public async Task<SettingsImportDomainPlan> PlanAsync(
        SettingsImportPlanningContext context,
        CancellationToken cancellationToken = default)
    {
        // A package without this section yields an empty plan with no errors, and ApplyAsync then
        // writes nothing.
        FileNamingSettingsDto? imported = context.Package.Contents.FileNaming;
        if (imported is null)
        {
            return new SettingsImportDomainPlan
            {
                Domain = Domain,
                Items = []
            };
        }

        // Keyed by setting name; ToDictionaryAsync throws if two stored settings share a name.
        var localSettings = await context.DbContext.Settings
            .AsNoTracking()
            .ToDictionaryAsync(setting => setting.Name, cancellationToken);
        FileNameComponent[] localComponents = await context.DbContext.FileNameComponents
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);

        var items = new List<SettingsImportPlanItem>();
        var errors = new List<SettingsImportIssue>();
        Guid[] importedComponentIds = imported.Components.Select(component => component.Id).ToArray();
        // Example: Ids [A, B, A] give a distinct count of 2 against a length of 3, so an error is
        // reported; ApplyAsync throws on the same input.
        if (importedComponentIds.Distinct().Count() != importedComponentIds.Length)
        {
            errors.Add(new SettingsImportIssue
            {
                Severity = SettingsImportIssueSeverity.Error,
                MessageKey = "SettingsImportDuplicateFileNameComponentIds"
            });
        }

        // Each call appends exactly one item. Enum names and the "Yes"/"No" for the Roman flag are
        // marked for translation, while free text goes through DisplayLiteral and the start number
        // is formatted with the invariant culture.
        AddSettingPlanItem(items, localSettings, "FileSettings.SectionNumberStyle", "SectionNumberStyle", imported.SectionNumberStyle, imported.SectionNumberStyle.ToString(), translateValue: true);
        AddSettingPlanItem(items, localSettings, "FileSettings.PlayerWithinOrchestraNumberStyle", "PlayerWithinOrchestraNumberStyle", imported.PlayerWithinOrchestraNumberStyle, imported.PlayerWithinOrchestraNumberStyle.ToString(), translateValue: true);
        AddSettingPlanItem(items, localSettings, "FileSettings.PlayerWithinSectionNumberStyle", "PlayerWithinSectionNumberStyle", imported.PlayerWithinSectionNumberStyle, imported.PlayerWithinSectionNumberStyle.ToString(), translateValue: true);
        // The arranger and orchestrator labels are stored as serialized FileNameComponentModel
        // values, so they use a field-by-field comparison instead of SettingMatches.
        AddComponentSettingPlanItem(items, localSettings, "FileSettings.ArrText", "ArrangerLabelText", imported.ArrText);
        AddComponentSettingPlanItem(items, localSettings, "FileSettings.OrchText", "OrchestratorLabelText", imported.OrchText);
        AddSettingPlanItem(items, localSettings, "FileSettings.DoublingText", "DoublingText", imported.DoublingText, DisplayLiteral(imported.DoublingText));
        AddSettingPlanItem(items, localSettings, "FileSettings.InstrumentAndNumberSeparator", "InstrumentNumberSeparator", imported.InstrumentAndNumberSeparator, DisplayLiteral(imported.InstrumentAndNumberSeparator));
        AddSettingPlanItem(items, localSettings, "FileSettings.PlayerWithinOrchestraNumberStartNumber", "StartPlayerWithinOrchestraNumberFrom", imported.PlayerWithinOrchestraNumberStartNumber, imported.PlayerWithinOrchestraNumberStartNumber.ToString(CultureInfo.InvariantCulture));
        AddSettingPlanItem(items, localSettings, "FileSettings.UseRomanPartNumbers", "UseRomanPartNumbers", imported.UseRomanPartNumbers, imported.UseRomanPartNumbers ? "Yes" : "No", translateValue: true);
        AddSettingPlanItem(items, localSettings, "FileSettings.OverdubAbbreviation", "OverdubAbbreviation", imported.OverdubAbbreviation, DisplayLiteral(imported.OverdubAbbreviation));

        // The layout yields one summary item whether it changed or not; the active and available
        // counts come from the imported list only.
        bool componentLayoutChanged = !ComponentCollectionsEqual(localComponents, imported.Components);
        int activeCount = imported.Components.Count(c => c.InUse);
        int availableCount = imported.Components.Count(c => !c.InUse);
        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = componentLayoutChanged ? SettingsImportAction.Change : SettingsImportAction.Unchanged,
            DescriptionKey = componentLayoutChanged
                ? "SettingsImportPlanFileNamingComponentLayoutWillChange"
                : "SettingsImportPlanFileNamingComponentLayoutUnchanged",
            DescriptionParameters = [
                activeCount.ToString(CultureInfo.InvariantCulture),
                availableCount.ToString(CultureInfo.InvariantCulture)
            ]
        });

        return new SettingsImportDomainPlan
        {
            Domain = Domain,
            Items = items,
            Errors = errors
        };
    }

    public async Task ApplyAsync(
        SettingsImportContext context,
        CancellationToken cancellationToken = default)
    {
        FileNamingSettingsDto? imported = context.Package.Contents.FileNaming;
        if (imported is null)
        {
            return;
        }

        Guid[] importedComponentIds = imported.Components.Select(component => component.Id).ToArray();
        if (importedComponentIds.Distinct().Count() != importedComponentIds.Length)
        {
            throw new InvalidDataException("The imported file naming settings contain duplicate component IDs.");
        }

        // ExecuteDeleteAsync runs a bulk delete in the database at once, without going through the
        // change tracker, so components missing from the import are removed too. The replacements
        // below are only tracked and are written when the context is saved.
        await context.DbContext.FileNameComponents.ExecuteDeleteAsync(cancellationToken);
        FileNameComponent[] replacementComponents = imported.Components
            .Select(component => new FileNameComponent
            {
                Id = component.Id,
                Token = component.Token,
                DisplayText = component.DisplayText,
                DisplayIndex = component.DisplayIndex,
                IsPunctuation = component.IsPunctuation,
                InUse = component.InUse
            })
            .ToArray();
        context.DbContext.FileNameComponents.AddRange(replacementComponents);

        // These names must match the ones PlanAsync compared, or the plan would describe settings
        // other than those written.
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "FileSettings.SectionNumberStyle", imported.SectionNumberStyle, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "FileSettings.PlayerWithinOrchestraNumberStyle", imported.PlayerWithinOrchestraNumberStyle, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "FileSettings.PlayerWithinSectionNumberStyle", imported.PlayerWithinSectionNumberStyle, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "FileSettings.ArrText", ToFileNameComponentModel(imported.ArrText), cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "FileSettings.OrchText", ToFileNameComponentModel(imported.OrchText), cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "FileSettings.DoublingText", imported.DoublingText, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "FileSettings.InstrumentAndNumberSeparator", imported.InstrumentAndNumberSeparator, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "FileSettings.PlayerWithinOrchestraNumberStartNumber", imported.PlayerWithinOrchestraNumberStartNumber, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "FileSettings.UseRomanPartNumbers", imported.UseRomanPartNumbers, cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(context.DbContext, "FileSettings.OverdubAbbreviation", imported.OverdubAbbreviation, cancellationToken);
    }

    private void AddSettingPlanItem<T>(
        ICollection<SettingsImportPlanItem> items,
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        string labelKey,
        T importedValue,
        string displayValue,
        bool translateValue = false)
    {
        // An unchanged setting shows only its label; a changed one also carries the new display
        // value.
        bool unchanged = SettingMatches(localSettings, settingName, importedValue);
        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = unchanged ? SettingsImportAction.Unchanged : SettingsImportAction.Change,
            DescriptionKey = unchanged
                ? "SettingsImportSettingUnchanged"
                : "SettingsImportSettingChangedTo",
            DescriptionParameters = unchanged ? [labelKey] : [labelKey, displayValue],
            TranslateValue = translateValue
        });
    }

    private void AddComponentSettingPlanItem(
        ICollection<SettingsImportPlanItem> items,
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        string labelKey,
        FileNameComponentDto importedComponent)
    {
        // A missing, mistyped or unreadable local value comes back as null, which makes the
        // setting count as changed.
        FileNameComponentModel? localComponent = ReadComponentSetting(localSettings, settingName);
        // InUse is not compared here, matching ToFileNameComponentModel, which does not copy it
        // into the stored model.
        bool unchanged = localComponent is not null
            && localComponent.Id == importedComponent.Id
            && string.Equals(localComponent.Token, importedComponent.Token, StringComparison.Ordinal)
            && string.Equals(localComponent.DisplayText, importedComponent.DisplayText, StringComparison.Ordinal)
            && localComponent.DisplayIndex == importedComponent.DisplayIndex
            && localComponent.IsPunctuation == importedComponent.IsPunctuation;
        // With no local component this is true unless the imported DisplayText is also null.
        bool displayChanged = !string.Equals(localComponent?.DisplayText, importedComponent.DisplayText,
            StringComparison.Ordinal);
        // Example: a component with the same text but a different Token gets
        // "SettingsImportSettingWillChange" with only the label, because there is no new text to
        // show; a changed text gets "SettingsImportSettingChangedTo" plus the quoted new text.
        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = unchanged ? SettingsImportAction.Unchanged : SettingsImportAction.Change,
            DescriptionKey = unchanged
                ? "SettingsImportSettingUnchanged"
                : displayChanged
                    ? "SettingsImportSettingChangedTo"
                    : "SettingsImportSettingWillChange",
            DescriptionParameters = !unchanged && displayChanged
                ? [labelKey, DisplayLiteral(importedComponent.DisplayText)]
                : [labelKey]
        });
    }

    private static FileNameComponentModel? ReadComponentSetting(
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName)
    {
        // The stored Type must equal the full name of FileNameComponentModel exactly, so a value
        // saved under another type name is ignored, not misread.
        if (!localSettings.TryGetValue(settingName, out Setting? setting) ||
            !string.Equals(setting.Type, typeof(FileNameComponentModel).FullName, StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            // Deserializing the JSON literal null also returns null.
            return JsonSerializer.Deserialize<FileNameComponentModel>(setting.Data);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the value as a JSON string literal with its quotes, so leading or trailing spaces
    /// stay visible; for example "_" becomes "\"_\"" and null becomes "\"\"".
    /// </summary>
    private static string DisplayLiteral(string value) => JsonSerializer.Serialize(value ?? string.Empty, DisplayJsonOptions);

    /// <summary>
    /// Order-insensitive: both sides are sorted by the same keys before a pairwise comparison, so
    /// rows stored in another order still count as equal.
    /// </summary>
    private static bool ComponentCollectionsEqual(
        IEnumerable<FileNameComponent> localComponents,
        IEnumerable<FileNameComponentDto> importedComponents)
    {
        // In-use components come first by DisplayIndex; unused ones all share int.MaxValue and are
        // ordered by DisplayText and then Id. Their DisplayIndex is still compared in the loop
        // below.
        FileNameComponent[] local = localComponents
            .OrderBy(component => component.InUse ? 0 : 1)
            .ThenBy(component => component.InUse ? component.DisplayIndex : int.MaxValue)
            .ThenBy(component => component.DisplayText)
            .ThenBy(component => component.Id)
            .ToArray();
        FileNameComponentDto[] imported = importedComponents
            .OrderBy(component => component.InUse ? 0 : 1)
            .ThenBy(component => component.InUse ? component.DisplayIndex : int.MaxValue)
            .ThenBy(component => component.DisplayText)
            .ThenBy(component => component.Id)
            .ToArray();
        // Example: 3 local rows against 4 imported rows are unequal before any field is checked.
        if (local.Length != imported.Length)
        {
            return false;
        }

        for (int index = 0; index < local.Length; index++)
        {
            // All six fields must match, using ordinal comparison for the strings, so a change in
            // case alone counts as a difference.
            if (local[index].Id != imported[index].Id
                || !string.Equals(local[index].Token, imported[index].Token, StringComparison.Ordinal)
                || !string.Equals(local[index].DisplayText, imported[index].DisplayText, StringComparison.Ordinal)
                || local[index].DisplayIndex != imported[index].DisplayIndex
                || local[index].IsPunctuation != imported[index].IsPunctuation
                || local[index].InUse != imported[index].InUse)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Copies five fields and leaves out InUse; ApplyAsync writes this model for the arranger and
    /// orchestrator label settings.
    /// </summary>
    private static FileNameComponentModel ToFileNameComponentModel(FileNameComponentDto dto) => new()
    {
        Id = dto.Id,
        Token = dto.Token,
        DisplayText = dto.DisplayText,
        DisplayIndex = dto.DisplayIndex,
        IsPunctuation = dto.IsPunctuation
    };
}
