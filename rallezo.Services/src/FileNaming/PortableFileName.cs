/*
 * Checks filename segments against one fixed character set: the double quote, angle brackets,
 * pipe, colon, asterisk, question mark, both slashes and the code points 0 through 31. A null text
 * counts as having none of them, and InvalidCharacters keeps only the first occurrence of each, so
 * "a:b:c?" gives ':' then '?'.
 */
namespace rallezo.Services.FileNaming;

/// <summary>Invalid-character policy for segments of the generated filename (template titles,
/// naming-scheme names) - Windows' rules, applied on every operating system.
/// </summary>
public static class PortableFileName
{
    /// <summary>
    /// The set is built once as SearchValues and shared by all three checks.
    /// </summary>
    private static readonly System.Buffers.SearchValues<char> Invalid =
            System.Buffers.SearchValues.Create("\"<>|:*?\\/" + new string([..Enumerable.Range(0, 32).Select(c => (char)c)]));


    /// <summary>Whether a character is invalid in a generated-filename segment.</summary>
    /// <param name="c">The character to check.</param>
    public static bool IsInvalid(char c) => Invalid.Contains(c);


    /// <summary>Whether a text contains any character that is invalid in a generated-filename
    /// segment.
    /// </summary>
    /// <param name="text">The text to check.</param>
    public static bool HasInvalidCharacters(string? text) =>
            text is not null && text.AsSpan().ContainsAny(Invalid);


    /// <summary>The invalid characters contained in a text, in order of occurrence, each listed
    /// once. Empty when the text is <see cref="HasInvalidCharacters" /> clean.
    /// </summary>
    /// <param name="text">The text to check.</param>
    public static IReadOnlyList<char> InvalidCharacters(string? text) =>
            text?.Where(IsInvalid).Distinct().ToList() ?? [];
}
