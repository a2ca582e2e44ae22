/*
 * Scans a score's section label once, left to right, using a dictionary of abbreviations keyed by
 * first letter. At each position it first tries to match an abbreviation; a match is skipped over
 * whole, so brackets and separators inside it are ignored. Otherwise the character updates the
 * bracket depth. FindAbbreviations collects the matches, and Split cuts the label at separators
 * found at depth zero. Resolve looks up a single chip's text in the same dictionary.
 */
namespace rallezo.Services.InstrumentationParsing.Tokenizing;

/// <summary>A span of label text between separators, together with its start offset.</summary>
public sealed record TextPiece(int Start, string Text);

/// <summary>
/// Pure string processing for section labels: finding abbreviated instrument names and
/// splitting labels into ensemble pieces.
/// </summary>
public sealed class AbbreviationTokenizer
{
    /// <summary>
    /// Keys are lower-cased first letters, and each group is ordered longest-first, so MatchAt
    /// returns the longest candidate that fits.
    /// </summary>
    private readonly Dictionary<char, KnownAbbreviation[]> _byFirstChar;
    private readonly string _leftBrackets;
    private readonly string _rightBrackets;

    public AbbreviationTokenizer(
        IEnumerable<KnownAbbreviation> abbreviations,
        string leftBrackets = "[{(<",
        string rightBrackets = "]})>")
    {
        // Blank texts are dropped because Text[0] would throw on an empty string; GroupBy keeps
        // the length order inside each group.
        _byFirstChar = abbreviations
            .Where(a => !string.IsNullOrWhiteSpace(a.Text))
            .OrderByDescending(a => a.Text.Length) // longest match wins, e.g. "TBNE" over "TBN"
            .GroupBy(a => char.ToLowerInvariant(a.Text[0]))
            .ToDictionary(g => g.Key, g => g.ToArray());

        _leftBrackets = leftBrackets;
        _rightBrackets = rightBrackets;
    }

    /// <summary>
    /// Finds every known abbreviation in the text. Matches are case-insensitive and must sit
    /// on word boundaries. Each match carries the bracket depth in force when it is struck.
    /// </summary>
    public IReadOnlyList<AbbreviationMatch> FindAbbreviations(string text)
    {
        var matches = new List<AbbreviationMatch>();
        // The depth counts open brackets still unclosed; it changes only on characters that are
        // not part of a match.
        int depth = 0;
        int i = 0;

        while (i < text.Length)
        {
            AbbreviationMatch match = MatchAt(text, i, depth);
            if (match != null)
            {
                matches.Add(match);
                i = match.End;
                continue;
            }

            depth = UpdateDepth(text[i], depth);
            i++;
        }

        return matches;
    }

    /// <summary>
    /// Splits a label into ensemble pieces at the given separators. Separators inside brackets
    /// and inside abbreviations are left alone.
    /// </summary>
    public IReadOnlyList<TextPiece> Split(string text, IReadOnlyCollection<string> separators, bool lenientSpacing = false)
    {
        // Separators are tried longest-first, so with "," and ", " the text "Vn, Va" is cut at ",
        // " and the second piece has no leading space.
        var literal = separators.Where(s => s.Length > 0).OrderByDescending(s => s.Length).ToArray();
        // The cores are the trimmed, distinct separators, and they are used only when
        // lenientSpacing is set.
        var cores = lenientSpacing
            ? literal.Select(s => s.Trim()).Where(core => core.Length > 0)
                .Distinct(StringComparer.Ordinal).OrderByDescending(core => core.Length).ToArray()
            : [];
        var pieces = new List<TextPiece>();
        int depth = 0;
        int textStart = 0;
        int i = 0;

        while (i < text.Length)
        {
            AbbreviationMatch match = MatchAt(text, i, depth);
            if (match != null)
            {
                i = match.End;
                continue;
            }

            // Separators are honoured only outside brackets, and the comparison is ordinal and
            // case-sensitive.
            if (depth == 0)
            {
                string separator = literal.FirstOrDefault(s => string.CompareOrdinal(text, i, s, 0, s.Length) == 0);
                if (separator != null)
                {
                    pieces.Add(new TextPiece(textStart, text.Substring(textStart, i - textStart)));
                    i += separator.Length;
                    textStart = i;
                    continue;
                }

                // Fallback: with " / " as the separator, "Vn /Va" fails the literal at index 2.
                // There the whitespace skip reaches "/" and returns 2, giving the pieces "Vn"@0
                // and "Va"@4.
                int separatorLength = LenientSeparatorLength(text, i, cores);
                if (separatorLength > 0)
                {
                    pieces.Add(new TextPiece(textStart, text.Substring(textStart, i - textStart)));
                    i += separatorLength;
                    textStart = i;
                    continue;
                }
            }

            depth = UpdateDepth(text[i], depth);
            i++;
        }

        // The final piece is always added, so empty text gives one empty piece and a trailing
        // separator gives an empty last piece.
        pieces.Add(new TextPiece(textStart, text.Substring(textStart)));
        return pieces;
    }

    /// <summary>Resolves the known abbreviation matching a whole chip's text, or null.</summary>
    public KnownAbbreviation Resolve(string text)
    {
        string trimmed = text.Trim();
        if (trimmed.Length == 0 || !_byFirstChar.TryGetValue(char.ToLowerInvariant(trimmed[0]), out var candidates))
            return null;

        // Whole-text equality ignores case, so the longest-first order does not matter here.
        return candidates.FirstOrDefault(a => string.Equals(a.Text, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    private AbbreviationMatch MatchAt(string text, int index, int depth)
    {
        // A letter just before the index is not a word boundary, but a digit or punctuation is.
        if (IsLetterAt(text, index - 1) || !_byFirstChar.TryGetValue(char.ToLowerInvariant(text[index]), out var candidates))
            return null;

        foreach (KnownAbbreviation candidate in candidates)
        {
            int length = candidate.Text.Length;
            if (index + length > text.Length)
                continue;

            if (string.Compare(text, index, candidate.Text, 0, length, StringComparison.OrdinalIgnoreCase) != 0)
                continue;

            // If the next character is a letter, shorter candidates are still tried; "Tbn2"
            // matches "TBN" because '2' is not a letter.
            if (IsLetterAt(text, index + length))
                continue;

            // The depth recorded is the one in force before the match; FindAbbreviations passes it
            // through, while Split ignores it.
            return new AbbreviationMatch(index, length, candidate, depth);
        }

        return null;
    }

    /// <summary>
    /// The whitespace-flexible separator behaviour: when a separator's core matches here, also
    /// swallow the whitespace on either side. Returns the length of the consumed separator,
    /// or 0 when no core matches.
    /// </summary>
    private static int LenientSeparatorLength(string text, int index, string[] cores)
    {
        if (cores.Length == 0)
            return 0;

        int coreStart = index;
        // The whitespace before a core is consumed too, so the earlier piece ends before it.
        while (coreStart < text.Length && char.IsWhiteSpace(text[coreStart]))
            coreStart++;

        string core = cores.FirstOrDefault(c => string.CompareOrdinal(text, coreStart, c, 0, c.Length) == 0
            && !(char.IsLetter(c[0]) && IsLetterAt(text, coreStart - 1))
            && !(char.IsLetter(c[c.Length - 1]) && IsLetterAt(text, coreStart + c.Length)));
        if (core == null)
            return 0;

        int end = coreStart + core.Length;
        while (end < text.Length && char.IsWhiteSpace(text[end]))
            end++;
        return end - index;
    }

    private int UpdateDepth(char character, int depth)
    {
        if (_leftBrackets.Contains(character))
            return depth + 1;
        if (_rightBrackets.Contains(character))
            return Math.Max(0, depth - 1);
        return depth;
    }

    /// <summary>
    /// Positions outside the text count as non-letters, so the start and end of the label act as
    /// word boundaries.
    /// </summary>
    private static bool IsLetterAt(string text, int index)
        => index >= 0 && index < text.Length && char.IsLetter(text[index]);
}
