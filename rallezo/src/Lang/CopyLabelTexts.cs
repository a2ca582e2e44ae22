/*
 * Supplies the default spare-label text for printed copies, looked up in the shared translation
 * source on each access.
 */
using rallezo.Services.Printing;

namespace rallezo.Lang;

public sealed class CopyLabelTexts : ICopyLabelTexts {
    private readonly TranslationSource _translations;

    public CopyLabelTexts(TranslationSource translations) {
        _translations = translations;
    }

    public string DefaultSpareLabel => _translations["CopySpareLabelDefault"];
}
