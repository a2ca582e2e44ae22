/*
 * Turns one imported settings change into display text for an import preview: a label, optionally
 * combined with a culture, a sentence describing the change and, for icon fields, a glyph for the
 * old and new values. Credential and printer-driver payload changes get a fixed message and their
 * values are never formatted or shown. Other values are formatted one of four ways: missing values
 * become a "not set" text, translatable values are looked up as translation keys, preformatted
 * values are shown as they are, and anything else is serialized as a JSON string. Everything is
 * computed once in the constructor and exposed through get-only properties.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsImportFieldChangeViewModel
{
    private static readonly JsonSerializerOptions DisplayJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public SettingsImportFieldChangeViewModel(
        TranslationSource translationSource,
        SettingsImportFieldChange change)
    {
        string label = translationSource[change.LabelKey];
        // With a culture the label is passed through a format string together with the culture, so
        // culture-specific fields stay distinguishable in the list.
        Label = change.Culture is null
            ? label
            : translationSource.GetStringWithLiteralArguments(
                "SettingsImportNameForCulture",
                label,
                change.Culture);

        // Returns before any value is formatted, so the preview states only that the field will
        // change and never shows the old or new text.
        if (change.IsCredential)
        {
            ChangeText = translationSource["SettingsImportCredentialFieldWillChangeIfSelected"];
            IsIconChange = false;
            OldIconGlyph = null;
            NewIconGlyph = null;
            CanShowIconPreview = false;
            return;
        }

        if (change.IsPrinterDriverPayload)
        {
            ChangeText = translationSource["SettingsImportPrinterDriverSettingsWillChangeIfSelected"];
            IsIconChange = false;
            OldIconGlyph = null;
            NewIconGlyph = null;
            CanShowIconPreview = false;
            return;
        }

        string oldValue = FormatValue(translationSource, change.OldValue, change.TranslateValues, change.IsPreformatted);
        string newValue = FormatValue(translationSource, change.NewValue, change.TranslateValues, change.IsPreformatted);
        // Added shows only the new value, Removed shows only the old one, and any other kind shows
        // both values.
        ChangeText = change.Kind switch
        {
            SettingsImportFieldChangeKind.Added => translationSource.GetStringWithLiteralArguments(
                "SettingsImportFieldValueAdded",
                newValue),
            SettingsImportFieldChangeKind.Removed => translationSource.GetStringWithLiteralArguments(
                "SettingsImportFieldValueRemoved",
                oldValue),
            _ => translationSource.GetStringWithLiteralArguments(
                "SettingsImportValueChange",
                oldValue,
                newValue),
        };
        // Icon fields are recognised solely by their label key being exactly "Icon".
        IsIconChange = change.LabelKey == "Icon";
        OldIconGlyph = IsIconChange ? ToIconGlyph(change.OldValue) : null;
        NewIconGlyph = IsIconChange ? ToIconGlyph(change.NewValue) : null;
        // The preview is offered only when both sides parse to a glyph. If either is missing or
        // out of range, only the text is shown.
        CanShowIconPreview = IsIconChange && OldIconGlyph is not null && NewIconGlyph is not null;
    }

    public string Label { get; }

    public string ChangeText { get; }

    public bool IsIconChange { get; }

    public string? OldIconGlyph { get; }

    public string? NewIconGlyph { get; }

    public bool CanShowIconPreview { get; }

    private static string FormatValue(
        TranslationSource translationSource,
        string? value,
        bool translateValue,
        bool isPreformatted)
    {
        if (value is null)
        {
            return translationSource["SettingsImportValueNotSet"];
        }

        if (translateValue)
        {
            return translationSource[value];
        }

        // Serializing wraps plain values in quotes, so abc is displayed as "abc", and an empty
        // string still shows visibly as "".
        return isPreformatted
            ? value
            : JsonSerializer.Serialize(value, DisplayJsonOptions);
    }

    /// <summary>
    /// Parses the code as hexadecimal and accepts only 0xF100 to 0xF163 inclusive. For example
    /// "F101" gives 0xF101 and a one-character string, while "F164", blank input or non-hex text
    /// give null. "FFFFFFFF" parses to -1 and is rejected by the lower bound.
    /// </summary>
    private static string? ToIconGlyph(string? iconCode)
    {
        if (string.IsNullOrWhiteSpace(iconCode)
            || !int.TryParse(iconCode, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int codePoint)
            || codePoint is < 0xF100 or > 0xF163)
        {
            return null;
        }

        return char.ConvertFromUtf32(codePoint);
    }
}
