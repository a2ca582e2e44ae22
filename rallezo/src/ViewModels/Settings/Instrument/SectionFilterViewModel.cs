/*
 * Section filter options, built with localized labels from the translation source.
 */
using System;
using rallezo.Lang;

namespace rallezo.ViewModels.Settings.Instrument;

public sealed record SectionFilterViewModel(string Name, Guid? SectionId, bool IsNone)
{
    public static SectionFilterViewModel All(TranslationSource translationSource) =>
        new(translationSource["AllSections"], null, false);

    /// <summary>
    /// Has the same null SectionId as All; only IsNone tells the two apart.
    /// </summary>
    public static SectionFilterViewModel None(TranslationSource translationSource) =>
        new(translationSource["NotInAnySection"], null, true);
}
