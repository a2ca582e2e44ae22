/*
 * Builds the display form of one import plan item. It copies the action, wraps each field change,
 * and turns the item's description key and parameters into translated text in one of three ways,
 * returning as soon as one applies.
 */
using System.Linq;
using rallezo.Lang;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsImportPlanItemViewModel
{
    public SettingsImportPlanItemViewModel(
        TranslationSource translationSource,
        SettingsImportPlanItem item
    )
    {
        Action = item.Action;
        FieldChanges = item.FieldChanges
            .Select(change => new SettingsImportFieldChangeViewModel(translationSource, change))
            .ToArray();
        // For this key the first parameter is itself a resource key for the setting's label, and
        // the second is looked up as a key only when TranslateValue is set. The item must carry at
        // least two parameters or the indexing throws.
        if (item.DescriptionKey == "SettingsImportSettingChangedTo")
        {
            var label = translationSource[item.DescriptionParameters[0]];
            var value = item.TranslateValue
                ? translationSource[item.DescriptionParameters[1]]
                : item.DescriptionParameters[1];
            Description = translationSource.GetStringWithLiteralArguments(
                item.DescriptionKey,
                label,
                value
            );
            return;
        }

        // The pattern applies to the key alone, so the four quick-instrumentation keys are handled
        // here only when the item also belongs to the InstrumentationSettings domain. Their
        // parameters are passed through GetStringWithLiteralArguments rather than GetString.
        if (item.Domain == SettingsPackageContentType.InstrumentationSettings
            && item.DescriptionKey is "SettingsImportPlanQuickInstrumentationWillChange"
                or "SettingsImportPlanQuickInstrumentationUnchanged"
                or "SettingsImportPlanQuickInstrumentationWillBeAdded"
                or "SettingsImportPlanQuickInstrumentationRetained"
            )
        {
            Description = translationSource.GetStringWithLiteralArguments(
                item.DescriptionKey,
                item.DescriptionParameters.ToArray()
            );
            return;
        }

        // Every other key goes through GetString with its parameters.
        Description = translationSource.GetString(
            item.DescriptionKey,
            item.DescriptionParameters.ToArray()
        );
    }

    public SettingsImportAction Action { get; }
    public string Description { get; }
    public IReadOnlyList<SettingsImportFieldChangeViewModel> FieldChanges { get; }
    public bool HasFieldChanges => FieldChanges.Count > 0;
    public bool HasNoFieldChanges => !HasFieldChanges;
}
