/*
 * Turns one field-level difference from a settings import plan into display text. The label is the
 * translated field name, qualified by culture when one is set, and the change text says what was
 * added, removed or changed. Credential and printer-driver fields get a fixed notice and never
 * show their values. For fields keyed Icon, it also converts the old and new hex codes into glyph
 * characters so both can be previewed. All the work happens in the constructor.
 */
using rallezo.Lang;
using rallezo.Services.SettingsExchange.Models;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsImportFieldChangeViewModel
{
    private static readonly JsonSerializerOptions DisplayJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public SettingsImportFieldChangeViewModel(
        TranslationSource translationSource,
        SettingsImportFieldChange change)
    {
        var fieldName = translationSource[change.LabelKey];
        // With a culture, the label fills the SettingsImportNameForCulture pattern with both field
        // name and culture. Without one, it is the field name alone.
        Label = change.Culture == null
            ? fieldName
            : translationSource.GetStringWithLiteralArguments(
                "SettingsImportNameForCulture",
                fieldName,
                change.Culture);

        // Credential and printer-driver changes return early with a generic notice, so their
        // values are never formatted, and the icon properties are cleared.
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

        var oldValue = FormatValue(
            translationSource,
            change.OldValue,
            change.TranslateValues,
            change.IsPreformatted);
        var newValue = FormatValue(
            translationSource,
            change.NewValue,
            change.TranslateValues,
            change.IsPreformatted);
        // Added shows only the new value and Removed only the old one. Every other kind uses the
        // old-to-new wording.
        var changeText = change.Kind switch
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
                newValue)
        };

        ChangeText = changeText;
        // Icon handling depends on the label key being exactly "Icon". The preview is offered only
        // when both codes map to glyphs, so an icon that was added or removed shows text only.
        IsIconChange = change.LabelKey == "Icon";
        OldIconGlyph = IsIconChange ? ToIconGlyph(change.OldValue) : null;
        NewIconGlyph = IsIconChange ? ToIconGlyph(change.NewValue) : null;
        CanShowIconPreview = IsIconChange && OldIconGlyph is not null && NewIconGlyph is not null;
    }

    public string Label { get; }

    public string ChangeText { get; }

    public bool IsIconChange { get; }

    public string? OldIconGlyph { get; }

    public string? NewIconGlyph { get; }

    public bool CanShowIconPreview { get; }

    /// <summary>
    /// Checks run in order. Null becomes the translated not-set text. With translateValue, the
    /// value is used as a translation key. Preformatted text passes through unchanged. Anything
    /// else is JSON-encoded, so abc shows with its quotes as "abc".
    /// </summary>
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

        if (isPreformatted)
        {
            return value;
        }

        return JsonSerializer.Serialize(value, DisplayJsonOptions);
    }

    /// <summary>
    /// Parses the code as hexadecimal and accepts only 0xF100 through 0xF163 inclusive. "F101"
    /// gives 0xF101 and a one-character string, while "F200", blank text or non-hex text return
    /// null.
    /// </summary>
    private static string? ToIconGlyph(string? iconCode)
    {
        if (string.IsNullOrWhiteSpace(iconCode) ||
            !int.TryParse(
                iconCode,
                NumberStyles.HexNumber | NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture,
                out var unicodeValue) ||
            unicodeValue is < 0xF100 or > 0xF163)
        {
            return null;
        }

        return char.ConvertFromUtf32(unicodeValue);
    }
}
