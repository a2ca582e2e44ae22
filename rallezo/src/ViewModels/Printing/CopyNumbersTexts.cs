using System;
using rallezo.Lang;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.ViewModels.Printing
{
    /// <summary>
    /// Groups three text builders for copy numbering: the label of a copy-total option, the result
    /// text for a count, and a "copy N of M" label. For uses localized strings from a
    /// TranslationSource, while Plain gives fixed English text for code that has no translations.
    /// </summary>
    public sealed record CopyNumbersTexts(
        Func<CopyTotal, SectionModel?, string> Name,
        Func<int, string> Result,
        Func<int, int, string> CopyOf)
    {
        public static CopyNumbersTexts For(TranslationSource translations) => new CopyNumbersTexts(
            (CopyTotal total, SectionModel? section) =>
            {
                // A section name is used only when the section has at least one name, and it is
                // taken for the current culture; a null section or one with no names falls back to
                // the generic option text.
                var sectionName = section?.Names is { Count: > 0 } ? section.GetName(translations.CurrentCulture).Name : null;
                // ByType and PartNumberOnly have named variants that include the section name; every
                // other case, or a missing name, looks up the enum member's name as the
                // translation key.
                return total switch
                {
                    CopyTotal.ByType when sectionName != null => translations.GetStringWithLiteralArguments("CopyTotalSectionNamed", new[] { sectionName }),
                    CopyTotal.PartNumberOnly when sectionName != null => translations.GetStringWithLiteralArguments("CopyTotalSectionLastNumberNamed", new[] { sectionName }),
                    _ => translations[total.ToString()],
                };
            },
            count => translations.GetStringWithLiteralArguments("CopyTotalResult", new[] { count.ToString() }),
            (copy, of) => translations.GetStringWithLiteralArguments("CopyLabelPreviewCopy", new[] { copy.ToString(), of.ToString() })
        );

        /// <summary>
        /// One line for a stored numbering: its style, with the desk-number prefix when there is
        /// one. No stored numbering reads as the default style.
        /// </summary>
        public static string Summary(TranslationSource translations, CopyNumberingSettings? numbering, string? prefix)
        {
            var style = translations[numbering?.Style == CopyNumberStyle.CopyNumberPart ? "Part" : "Straight"];
            return string.IsNullOrWhiteSpace(prefix) ? style : $"{style} ({prefix.Trim()})";
        }

        /// <summary>
        /// The same three builders without translation: the enum name, "of 12" for a count of 12,
        /// and "Copy 3 of 12" for copy 3 of 12.
        /// </summary>
        public static CopyNumbersTexts Plain { get; } = new CopyNumbersTexts(
            (total, _) => total.ToString(),
            count => $"of {count}",
            (copy, of) => $"Copy {copy} of {of}");
    }
}
