/*
 * Builds a section's display label: the plain name when the section is enabled, otherwise the
 * translated "SectionDisabledName" string given that name as its argument.
 */
using System;
using System.Globalization;
using rallezo.Lang;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.ViewModels.Settings.Section;

public static class SectionLabel
{
    /// <summary>
    /// Resolves the name for the given culture, then defers to the string overload.
    /// </summary>
    public static string Of(SectionModel section, CultureInfo culture, TranslationSource translationSource) =>
        Of(section.GetName(culture).Name, section.IsEnabled, translationSource);

    public static string Of(string name, Boolean isEnabled, TranslationSource translationSource) =>
        !isEnabled ? translationSource.GetStringWithLiteralArguments("SectionDisabledName", new[] { name }) : name;
}
