/*
 * Turns one import plan item into a translated description plus field-change view models, and
 * turns import issues into translated messages with their severity. The description comes from the
 * first of three rules, tried in order, that applies.
 */
using rallezo.Lang;
using rallezo.Services.SettingsExchange.Models;
using System.Collections.Generic;
using System.Linq;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsImportPlanItemViewModel
{
    public SettingsImportPlanItemViewModel(TranslationSource translationSource, SettingsImportPlanItem item)
    {
        Action = item.Action;
        // Field changes are converted before the description branches, so every return path has
        // them.
        FieldChanges = item.FieldChanges
            .Select(change => new SettingsImportFieldChangeViewModel(translationSource, change))
            .ToArray();
        // The setting-changed pattern always translates parameter 0 as the setting name. It
        // translates parameter 1 only when TranslateValue is set. Both are read by index, so at
        // least two parameters are required.
        if (item.DescriptionKey == "SettingsImportSettingChangedTo")
        {
            var settingName = translationSource[item.DescriptionParameters[0]];
            var newValue = item.TranslateValue
                ? translationSource[item.DescriptionParameters[1]]
                : item.DescriptionParameters[1];
            Description = translationSource.GetStringWithLiteralArguments(
                item.DescriptionKey,
                settingName,
                newValue);
            return;
        }

        // Each parameter is translated only if its index is listed in TranslatedParameters. For
        // ["Foo", "Bar"] with index 1 listed, Foo is passed as it is and Bar is looked up.
        if (item.LiteralParameters)
        {
            Description = translationSource.GetStringWithLiteralArguments(
                item.DescriptionKey,
                item.DescriptionParameters.Select((parameter, index) =>
                    item.TranslatedParameters.Contains(index)
                        ? translationSource[parameter]
                        : parameter).ToArray());
            return;
        }

        // Otherwise, the parameters go to GetString unchanged.
        Description = translationSource.GetString(
            item.DescriptionKey,
            item.DescriptionParameters.ToArray());
    }

    public SettingsImportAction Action { get; }

    public string Description { get; }

    public IReadOnlyList<SettingsImportFieldChangeViewModel> FieldChanges { get; }

    public bool HasFieldChanges => FieldChanges.Count > 0;

    public bool HasNoFieldChanges => !HasFieldChanges;
}

/// <summary>
/// The message is resolved once at construction, so it stays in the language active at that time.
/// </summary>
public sealed class SettingsImportPreviewIssueViewModel
{
    public SettingsImportPreviewIssueViewModel(
        TranslationSource translationSource,
        SettingsImportIssue issue)
    {
        Message = translationSource.GetString(
            issue.MessageKey,
            issue.MessageParameters.ToArray());
        Severity = issue.Severity;
    }

    public string Message { get; }

    public SettingsImportIssueSeverity Severity { get; }
}
