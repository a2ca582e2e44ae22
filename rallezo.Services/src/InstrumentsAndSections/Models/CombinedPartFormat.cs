/*
 * Builds one display name for several parts shown together. Name checks whether every part is the
 * section name, the separator and a number-like suffix. If so, it keeps one prefix and joins the
 * suffixes in the way Style picks; otherwise it joins the full part names.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.InstrumentsAndSections.Models;

/// <summary>
/// Display formatting for a group of parts shown as one combined
/// part — how the numbers of the parts are joined in its name.
/// </summary>
public sealed record CombinedPartFormat(
    CombinedPartNameStyle Style = CombinedPartNameStyle.CombinedPartPlural,
    bool SkipNumbers = false)
{
    public static CombinedPartFormat Default { get; } = new(CombinedPartNameStyle.CombinedPartPlural, false);

    /// <summary>
    /// The display name of a combined part from its constituent part
    /// names. <paramref name="sectionText"/> and
    /// <paramref name="pluralText"/> are the section's own singular and
    /// plural name; <paramref name="separator"/> goes between the name
    /// and the part numbers.
    ///
    /// When every part is the section name followed by a number, the
    /// numbers are joined according to <see cref="Style"/>. Otherwise
    /// the part names are joined or listed.
    /// </summary>
    public string Name(
        IReadOnlyList<string> parts, string sectionText,
        string pluralText, string separator)
    {
        // Zero parts give an empty string and one part is returned unchanged, so the joining below
        // always has at least two items.
        if (parts.Count == 0)
            return "";
        if (parts.Count == 1)
            return parts[0];
        string prefix = sectionText + separator;
        // Each suffix is the text after sectionText plus separator, or null when a part lacks that
        // prefix. A null fails IsNumber and sends the method to the fallback.
        string[] numbers = [.. parts.Select(part =>
            part.StartsWith(prefix, StringComparison.Ordinal)
                ? part[prefix.Length..] : null)];
        // With the CombinedPartPlural style, the parts "Violin 1", "Violin 2" and "Violin 3", sectionText
        // "Violin", pluralText "Violins" and separator " " give "Violins 1, 2 & 3".
        if (numbers.All(number => IsNumber(number, separator)))
            return Style switch
            {
                CombinedPartNameStyle.CombinedPartDot => prefix + string.Join(".", numbers),
                CombinedPartNameStyle.CombinedPartPlus => prefix + string.Join("+", numbers),
                CombinedPartNameStyle.CombinedPartComma => prefix + string.Join(", ", numbers),
                _ => pluralText + separator + List(numbers),
            };
        return Style == CombinedPartNameStyle.CombinedPartComma
            ? string.Join(", ", parts)
            : List(parts);
    }

    /// <summary>
    /// Here a number is any non-empty text without whitespace or the separator. Digits aren't
    /// required, so "IIa" counts.
    /// </summary>
    private static bool IsNumber(string text, string separator) =>
        text is { Length: > 0 }
        && !text.Any(char.IsWhiteSpace)
        && (separator.Length == 0 || !text.Contains(separator, StringComparison.Ordinal));

    /// <summary>
    /// Joins items as "a, b &amp; c". One item is returned as it is, and no items give an empty
    /// string.
    /// </summary>
    private static string List(IReadOnlyList<string> items) =>
        items.Count <= 1
            ? string.Join("", items)
            : $"{string.Join(", ", items.Take(items.Count - 1))} & {items[items.Count - 1]}";
}
