/*
 * Reads each designation's full-word and abbreviation resources and packs them into the synonym
 * list and abbreviation map used to parse part designations.
 */
using rallezo.Services.InstrumentationParsing.Model;
using System.Globalization;

namespace rallezo.Lang;

/// <summary>
/// Builds a <see cref="PartDesignationWords"/> from the culture-aware resources used for showing
/// part-designation abbreviations in the UI. Each designation contributes its full-word form in
/// the current + English culture and its abbreviated form (stripped of placeholders) in the
/// current + English culture, so parsing accepts both languages regardless of the UI language.
/// </summary>
public static class PartDesignationWordsFactory {
    /// <summary>
    /// Always added as a second match culture, so English input parses whatever the UI language is.
    /// </summary>
    private static readonly CultureInfo English = new("en");

    public static PartDesignationWords Create(CultureInfo culture) {
        var synonyms = new List<(string Word, PartDesignation Designation)>();
        var abbreviations = new Dictionary<PartDesignation, string>();

        // Unknown gets no words, so it is never matched from text.
        foreach (var designation in Enum.GetValues<PartDesignation>().Where(d => d != PartDesignation.Unknown)) {
            foreach (var matchCulture in new[] { culture, English }) {
                synonyms.Add((Get(designation.ToString(), matchCulture), designation));

                // The abbreviation pattern is stripped of its placeholders; for example, "{0} X"
                // becomes the word "X".
                synonyms.Add((
                    Word(Get($"PartDesignation{designation}Abbreviation", matchCulture)),
                    designation
                ));
            }

            // The displayed abbreviation uses only the requested culture; if it is missing or
            // consists only of placeholders, the full word in that culture is used instead.
            var abbreviation = Word(Get($"PartDesignation{designation}Abbreviation", culture));

            abbreviations[designation] = abbreviation
                                             .Length >
                                         0
                                             ? abbreviation
                                             : Get(designation.ToString(), culture);
        }

        return new PartDesignationWords(synonyms, abbreviations);
    }

    /// <summary>
    /// A missing resource yields an empty string rather than the key, unlike the pattern source.
    /// </summary>
    private static string Get(string key, CultureInfo culture) =>
        Resources.ResourceManager.GetString(key, culture) ?? "";

    /// <summary>
    /// Removes the placeholders from the pattern and trims the remaining word.
    /// </summary>
    private static string Word(string pattern) =>
        pattern
            .Replace("{0}", "")
            .Replace("{1}", "")
            .Trim();
}
