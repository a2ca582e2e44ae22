namespace rallezo.Infrastructure.Extensions;

/// <summary>
/// Character tests on text.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// True when the text is not empty and holds nothing but line breaks ("\n", "\r", "\r\n" and
    /// the Unicode line and paragraph separators).
    /// </summary>
    public static bool IsNewlineCharacters(this string text) =>
        text.Length > 0 && text.All(c => c is '\n' or '\r' or '\u0085' or '\u2028' or '\u2029');
}
