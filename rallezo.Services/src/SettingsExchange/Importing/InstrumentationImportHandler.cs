/*
 * Compares an imported instrumentation package with the local database and then writes it into the
 * database. The package holds six string-list settings and a list of quick instrumentations.
 * PlanAsync reads settings and quick instrumentations without tracking and builds plan items that
 * describe what an import would add, change, keep or reorder, without touching data. ApplyAsync
 * writes the settings, creates or overwrites quick instrumentations by ID, and renumbers
 * DisplayIndex from the same merged order. Both methods reject duplicate imported IDs first, and
 * both use BuildMergedOrder, so the reorder that the plan reports matches what apply writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange.Models;
using Microsoft.EntityFrameworkCore;

namespace rallezo.Services.SettingsExchange.Importing;

/// <summary>
/// Import handler for the instrumentation domain, reporting itself through Domain and Order.
/// </summary>
public sealed class InstrumentationImportHandler : ISettingsImportHandler
{
    private static readonly JsonSerializerOptions DisplayJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public SettingsPackageContentType Domain => SettingsPackageContentType.Instrumentation;

    public int Order => 200;

    public async Task<SettingsImportDomainPlan> PlanAsync(
        SettingsImportPlanningContext context,
        CancellationToken cancellationToken = default)
    {
        // A package without an instrumentation section gives an empty plan, so nothing is reported
        // for this domain.
        InstrumentationSettingsDto? imported = context.Package.Contents.Instrumentation;
        if (imported == null)
        {
            return new SettingsImportDomainPlan { Domain = Domain, Items = [] };
        }

        QuickInstrumentationDto[] importedQuickInstrumentations = imported.QuickInstrumentations.ToArray();
        Guid[] importedIds = importedQuickInstrumentations.Select(item => item.Id).ToArray();
        // Duplicate IDs would make per-ID matching ambiguous. The plan reports a single error with
        // no items here, while ApplyAsync throws for the same input.
        if (importedIds.Distinct().Count() != importedIds.Length)
        {
            return new SettingsImportDomainPlan
            {
                Domain = Domain,
                Items = [],
                Errors = new[]
                {
                    new SettingsImportIssue
                    {
                        Severity = SettingsImportIssueSeverity.Error,
                        MessageKey = "SettingsImportDuplicateQuickInstrumentationIds"
                    }
                }
            };
        }

        // Settings are keyed by name, so SettingMatches can look each of the six settings up
        // directly.
        Dictionary<string, Setting> localSettings = await context.DbContext.Settings
            .AsNoTracking()
            .ToDictionaryAsync(setting => setting.Name, cancellationToken);
        QuickInstrumentation[] localQuickInstrumentations = await context.DbContext.QuickInstrumentations
            .AsNoTracking()
            .ToArrayAsync(cancellationToken);
        var items = new List<SettingsImportPlanItem>();

        // Every setting gets an item whether or not it changed, so the plan always lists all six
        // separator and bracket settings.
        AddSettingPlanItem(
            items,
            localSettings,
            "InstrumentationSettings.PrimaryInstrumentationSeparators",
            "PrimarySeparator",
            imported.PrimaryInstrumentationSeparators);
        AddSettingPlanItem(
            items,
            localSettings,
            "InstrumentationSettings.SecondaryInstrumentationSeparators",
            "SecondarySeparator",
            imported.SecondaryInstrumentationSeparators);
        AddSettingPlanItem(
            items,
            localSettings,
            "InstrumentationSettings.TertiaryInstrumentationSeparators",
            "TertiarySeparator",
            imported.TertiaryInstrumentationSeparators);
        AddSettingPlanItem(
            items,
            localSettings,
            "InstrumentationSettings.LeftBrackets",
            "LeftBrackets",
            imported.LeftBrackets);
        AddSettingPlanItem(
            items,
            localSettings,
            "InstrumentationSettings.RightBrackets",
            "RightBrackets",
            imported.RightBrackets);
        AddSettingPlanItem(
            items,
            localSettings,
            "InstrumentationSettings.DoublingSymbols",
            "DoublingSymbols",
            imported.DoublingSymbols);

        // Local IDs become the dictionary key. ToDictionary throws if two local rows share an ID.
        var localById = localQuickInstrumentations.ToDictionary(item => item.Id);
        var importedIdSet = importedIds.ToHashSet();
        foreach (QuickInstrumentationDto importedQuickInstrumentation in importedQuickInstrumentations)
        {
            string importedDisplayName = GetDisplayName(
                importedQuickInstrumentation.DisplayNames,
                importedQuickInstrumentation.Id);
            // An imported ID with no local match becomes a Create item, named from the imported
            // display names because no local row exists yet.
            if (!localById.TryGetValue(importedQuickInstrumentation.Id, out QuickInstrumentation? localQuickInstrumentation))
            {
                AddPlanItem(
                    items,
                    SettingsImportAction.Create,
                    "SettingsImportPlanQuickInstrumentationWillBeAdded",
                    importedDisplayName);
                continue;
            }

            // Matched items are Update when any field differs and Unchanged otherwise. The
            // description uses the local name, which is the one the user currently sees.
            IReadOnlyList<SettingsImportFieldChange> fieldChanges =
                GetQuickInstrumentationFieldChanges(localQuickInstrumentation, importedQuickInstrumentation);
            string localDisplayName = GetDisplayName(localQuickInstrumentation.DisplayNames, localQuickInstrumentation.Id);
            items.Add(new SettingsImportPlanItem
            {
                Domain = Domain,
                Action = fieldChanges.Count > 0 ? SettingsImportAction.Update : SettingsImportAction.Unchanged,
                DescriptionKey = fieldChanges.Count > 0
                    ? "SettingsImportPlanQuickInstrumentationWillChange"
                    : "SettingsImportPlanQuickInstrumentationUnchanged",
                DescriptionParameters = new[] { localDisplayName },
                FieldChanges = fieldChanges
            });
        }

        // Local items that are absent from the import are reported as Retain, because ApplyAsync
        // never deletes them.
        foreach (QuickInstrumentation localQuickInstrumentation in localQuickInstrumentations)
        {
            if (importedIdSet.Contains(localQuickInstrumentation.Id))
            {
                continue;
            }

            AddPlanItem(
                items,
                SettingsImportAction.Retain,
                "SettingsImportPlanQuickInstrumentationRetained",
                GetDisplayName(localQuickInstrumentation.DisplayNames, localQuickInstrumentation.Id));
        }

        IReadOnlyList<Guid> mergedOrder = BuildMergedOrder(localQuickInstrumentations, importedQuickInstrumentations);
        // Only existing local items are checked against their merged position. For example, local
        // A at index 0 and B at index 5 with one new imported D gives the merged order [A,B,D],
        // and B at position 1 differs from 5, so an order change is reported. With indexes 0 and
        // 1, nothing is reported, and new items alone never trigger it.
        bool existingOrderChanges = mergedOrder
            .Select((id, index) => (id, index))
            .Any(position => localById.TryGetValue(position.id, out QuickInstrumentation? localQuickInstrumentation)
                             && localQuickInstrumentation.DisplayIndex != position.index);
        if (existingOrderChanges)
        {
            AddPlanItem(
                items,
                SettingsImportAction.Update,
                "SettingsImportPlanQuickInstrumentationOrderWillChange");
        }

        return new SettingsImportDomainPlan { Domain = Domain, Items = items };
    }

    /// <summary>
    /// Writes the package into the context's tracked entities. No SaveChanges call is made here, so
    /// the changes stay in the DbContext until it is saved elsewhere.
    /// </summary>
    public async Task ApplyAsync(SettingsImportContext context, CancellationToken cancellationToken = default)
    {
        InstrumentationSettingsDto? imported = context.Package.Contents.Instrumentation;
        if (imported == null)
        {
            return;
        }

        QuickInstrumentationDto[] importedQuickInstrumentations = imported.QuickInstrumentations.ToArray();
        Guid[] importedIds = importedQuickInstrumentations.Select(item => item.Id).ToArray();
        // Unlike PlanAsync, duplicate IDs abort the apply with InvalidDataException before any
        // setting is written.
        if (importedIds.Distinct().Count() != importedIds.Length)
        {
            throw new InvalidDataException("The imported quick instrumentations contain duplicate IDs.");
        }

        // The six settings are written in full from the imported lists, replacing local values
        // even where the plan reported them unchanged.
        await SettingsImportSettingWriter.UpsertAsync(
            context.DbContext,
            "InstrumentationSettings.PrimaryInstrumentationSeparators",
            imported.PrimaryInstrumentationSeparators.ToArray(),
            cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(
            context.DbContext,
            "InstrumentationSettings.SecondaryInstrumentationSeparators",
            imported.SecondaryInstrumentationSeparators.ToArray(),
            cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(
            context.DbContext,
            "InstrumentationSettings.TertiaryInstrumentationSeparators",
            imported.TertiaryInstrumentationSeparators.ToArray(),
            cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(
            context.DbContext,
            "InstrumentationSettings.LeftBrackets",
            imported.LeftBrackets.ToArray(),
            cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(
            context.DbContext,
            "InstrumentationSettings.RightBrackets",
            imported.RightBrackets.ToArray(),
            cancellationToken);
        await SettingsImportSettingWriter.UpsertAsync(
            context.DbContext,
            "InstrumentationSettings.DoublingSymbols",
            imported.DoublingSymbols.ToArray(),
            cancellationToken);

        // This query is tracked, unlike in PlanAsync, so edits to the loaded entities are picked
        // up by the change tracker.
        List<QuickInstrumentation> localQuickInstrumentations = await context.DbContext.QuickInstrumentations
            .ToListAsync(cancellationToken);
        // The merged order is built before new entities are added, from the loaded local rows and
        // the imported DTOs, so it matches what PlanAsync computed for the same data.
        IReadOnlyList<Guid> mergedOrder = BuildMergedOrder(localQuickInstrumentations, importedQuickInstrumentations);
        var localById = localQuickInstrumentations.ToDictionary(item => item.Id);

        foreach (QuickInstrumentationDto importedQuickInstrumentation in importedQuickInstrumentations)
        {
            if (!localById.TryGetValue(importedQuickInstrumentation.Id, out QuickInstrumentation? localQuickInstrumentation))
            {
                localQuickInstrumentation = new QuickInstrumentation
                {
                    Id = importedQuickInstrumentation.Id
                };
                context.DbContext.QuickInstrumentations.Add(localQuickInstrumentation);
                // New entities are also added to localById so that the renumbering loop below
                // finds every ID in mergedOrder.
                localById.Add(localQuickInstrumentation.Id, localQuickInstrumentation);
            }

            // Every matched or new item is overwritten field by field from the import.
            // DisplayNames is copied into a new dictionary, and DisplayIndex is left for the loop
            // below.
            localQuickInstrumentation.DisplayNames = importedQuickInstrumentation.DisplayNames.ToDictionary();
            localQuickInstrumentation.Instrumentation = importedQuickInstrumentation.Instrumentation;
            localQuickInstrumentation.IsMandatory = importedQuickInstrumentation.IsMandatory;
            localQuickInstrumentation.Icon = importedQuickInstrumentation.Icon;
            localQuickInstrumentation.InUse = importedQuickInstrumentation.InUse;
            localQuickInstrumentation.IsEditable = importedQuickInstrumentation.IsEditable;
        }

        // Each ID in the merged order, retained local ones included, gets its position as
        // DisplayIndex, giving a dense 0..n-1 numbering.
        for (var index = 0; index < mergedOrder.Count; index++)
        {
            localById[mergedOrder[index]].DisplayIndex = index;
        }
    }

    /// <summary>
    /// Builds one plan item for a string-list setting. An unchanged setting carries only its label,
    /// while a changed one also carries the new list as JSON, with TranslateValue false so the
    /// value is shown as written.
    /// </summary>
    private void AddSettingPlanItem(
        ICollection<SettingsImportPlanItem> items,
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        string labelKey,
        IReadOnlyList<string> importedValues)
    {
        string[] importedArray = importedValues.ToArray();
        bool unchanged = SettingMatches(localSettings, settingName, importedArray);
        string displayValue = JsonSerializer.Serialize(importedArray, DisplayJsonOptions);

        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = unchanged ? SettingsImportAction.Unchanged : SettingsImportAction.Update,
            DescriptionKey = unchanged
                ? "SettingsImportSettingUnchanged"
                : "SettingsImportSettingChangedTo",
            DescriptionParameters = unchanged
                ? new[] { labelKey }
                : new[] { labelKey, displayValue },
            TranslateValue = false
        });
    }

    /// <summary>
    /// Returns false, and so counts as changed, when the setting is missing, when its Type is not
    /// the full name of string[], when its Data deserializes to null, or when it is malformed JSON.
    /// Otherwise it compares the lists element by element with ordinal comparison, so order and
    /// case matter.
    /// </summary>
    private static bool SettingMatches(
        IReadOnlyDictionary<string, Setting> localSettings,
        string settingName,
        string[] importedValues)
    {
        if (!localSettings.TryGetValue(settingName, out Setting? localSetting)
            || !string.Equals(localSetting.Type, typeof(string[]).FullName, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            string[]? localValues = JsonSerializer.Deserialize<string[]>(localSetting.Data);
            return localValues != null
                && localValues.AsSpan().SequenceEqual(importedValues, StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps the slots that local items hold and refills the slots of imported IDs in imported
    /// order, then appends imported IDs that had no local slot. For example, local [A,B,C] and
    /// imported [C,B,D] give A kept, B's slot filled by C, C's slot filled by B, and D appended,
    /// for [A,C,B,D].
    /// </summary>
    private static IReadOnlyList<Guid> BuildMergedOrder(
        IEnumerable<QuickInstrumentation> localQuickInstrumentations,
        IEnumerable<QuickInstrumentationDto> importedQuickInstrumentations)
    {
        // Both sequences sort by DisplayIndex with ID as a tie-breaker, so equal indexes still
        // give a fixed order.
        Guid[] localSequence = localQuickInstrumentations
            .OrderBy(item => item.DisplayIndex)
            .ThenBy(item => item.Id)
            .Select(item => item.Id)
            .ToArray();
        Guid[] importedSequence = importedQuickInstrumentations
            .OrderBy(item => item.DisplayIndex)
            .ThenBy(item => item.Id)
            .Select(item => item.Id)
            .ToArray();
        HashSet<Guid> importedIds = importedSequence.ToHashSet();
        Queue<Guid> pendingImported = new(importedSequence);
        List<Guid> mergedOrder = new(localSequence.Length + importedSequence.Length);

        foreach (Guid id in localSequence)
        {
            if (importedIds.Contains(id))
            {
                // The queue is not emptied here as long as local IDs are distinct, because each
                // dequeue matches a distinct local ID that is also in the imported set.
                mergedOrder.Add(pendingImported.Dequeue());
            }
            else
            {
                mergedOrder.Add(id);
            }
        }

        // Imported IDs that are not present locally go after all local slots, in imported order.
        while (pendingImported.Count > 0)
        {
            mergedOrder.Add(pendingImported.Dequeue());
        }

        return mergedOrder;
    }

    /// <summary>
    /// Collects per-field differences for one matched item. Display names are compared per culture
    /// over the union of both key sets, in ordinal order, so the output order is stable. A culture
    /// present on only one side yields a change with null on the other side. For example, local
    /// {en:Piano} and imported {en:Piano, de:Klavier} give one change for de with old value null.
    /// </summary>
    private static IReadOnlyList<SettingsImportFieldChange> GetQuickInstrumentationFieldChanges(
        QuickInstrumentation localItem,
        QuickInstrumentationDto importedItem)
    {
        var changes = new List<SettingsImportFieldChange>();
        // A null local dictionary is treated as empty, so each imported name then appears as an
        // addition.
        IReadOnlyDictionary<string, string> localDisplayNames = localItem.DisplayNames ?? new Dictionary<string, string>();
        IReadOnlyDictionary<string, string> importedDisplayNames = importedItem.DisplayNames;
        foreach (string culture in localDisplayNames.Keys.Concat(importedDisplayNames.Keys)
                     .Distinct(StringComparer.Ordinal)
                     .OrderBy(culture => culture, StringComparer.Ordinal))
        {
            localDisplayNames.TryGetValue(culture, out string? oldDisplayName);
            importedDisplayNames.TryGetValue(culture, out string? newDisplayName);
            if (!string.Equals(oldDisplayName, newDisplayName, StringComparison.Ordinal))
            {
                changes.Add(new SettingsImportFieldChange
                {
                    LabelKey = "Name",
                    Culture = culture,
                    OldValue = oldDisplayName,
                    NewValue = newDisplayName
                });
            }
        }

        AddStringChange(changes, "Instrumentation", localItem.Instrumentation, importedItem.Instrumentation);
        AddStringChange(changes, "Icon", localItem.Icon, importedItem.Icon);
        AddBooleanChange(changes, "Show", localItem.InUse, importedItem.InUse);
        AddBooleanChange(
            changes,
            "QuickInstrumentationMandatory",
            localItem.IsMandatory,
            importedItem.IsMandatory);
        AddBooleanChange(
            changes,
            "QuickInstrumentationEditable",
            localItem.IsEditable,
            importedItem.IsEditable);
        return changes;
    }

    /// <summary>
    /// Records a change only when the two strings differ by ordinal comparison. Null and empty
    /// count as different.
    /// </summary>
    private static void AddStringChange(
        ICollection<SettingsImportFieldChange> changes,
        string labelKey,
        string? oldValue,
        string? newValue)
    {
        if (string.Equals(oldValue, newValue, StringComparison.Ordinal))
        {
            return;
        }

        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            OldValue = oldValue,
            NewValue = newValue
        });
    }

    /// <summary>
    /// Records a change only when the values differ, as the keys Yes or No with TranslateValues set
    /// so that the plan shows them localized.
    /// </summary>
    private static void AddBooleanChange(
        ICollection<SettingsImportFieldChange> changes,
        string labelKey,
        bool oldValue,
        bool newValue)
    {
        if (oldValue == newValue)
        {
            return;
        }

        changes.Add(new SettingsImportFieldChange
        {
            LabelKey = labelKey,
            OldValue = oldValue ? "Yes" : "No",
            NewValue = newValue ? "Yes" : "No",
            TranslateValues = true
        });
    }

    private static bool DictionariesEqual(IReadOnlyDictionary<string, string>? left,
        IReadOnlyDictionary<string, string>? right)
    {
        left ??= new Dictionary<string, string>();
        right ??= new Dictionary<string, string>();
        if (left.Count != right.Count)
        {
            return false;
        }

        foreach (KeyValuePair<string, string> item in left)
        {
            if (!right.TryGetValue(item.Key, out string? rightValue)
                || !string.Equals(item.Value, rightValue, StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Picks the name shown in plan messages. English is used if it is not blank, then the first
    /// non-blank value in dictionary enumeration order, and finally the ID as text when there are
    /// no names or all are blank.
    /// </summary>
    private static string GetDisplayName(IReadOnlyDictionary<string, string>? displayNames, Guid id)
    {
        if (displayNames != null)
        {
            if (displayNames.TryGetValue("en", out string? english) && !string.IsNullOrWhiteSpace(english))
            {
                return english;
            }

            string? first = displayNames.Values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            if (first != null)
            {
                return first;
            }
        }

        return id.ToString();
    }

    /// <summary>
    /// Adds an item with no field changes. The params array lets callers pass zero or more
    /// description parameters.
    /// </summary>
    private void AddPlanItem(
        ICollection<SettingsImportPlanItem> items,
        SettingsImportAction action,
        string descriptionKey,
        params string[] descriptionParameters)
    {
        items.Add(new SettingsImportPlanItem
        {
            Domain = Domain,
            Action = action,
            DescriptionKey = descriptionKey,
            DescriptionParameters = descriptionParameters
        });
    }
}
