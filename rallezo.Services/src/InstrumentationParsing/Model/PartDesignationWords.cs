/*
 * Recognises a designation word at the start of a text, with an optional number written directly
 * after it, and returns the rest of the text. It also gives the word written for each designation.
 * The constructor drops None and blank entries, trims the words and keeps only the first of any
 * that differ only in case. It then orders the words longest first, so a longer word is tried
 * before a shorter word that is its prefix.
 */
namespace rallezo.Services.InstrumentationParsing.Model;

/// <summary>
/// The language's words for each part designation: those recognised at
/// the start of a text, and the one written for each designation.
/// </summary>
public sealed class PartDesignationWords
{
    public static PartDesignationWords None { get; } = new(Array.Empty<(string, PartDesignation)>(), new Dictionary<PartDesignation, string>());

    private readonly (string Text, PartDesignation Designation)[] _words;
    private readonly IReadOnlyDictionary<PartDesignation, string> _written;

    public PartDesignationWords(
        IEnumerable<(string Text, PartDesignation Designation)> words,
        IReadOnlyDictionary<PartDesignation, string> written)
    {
        _words = words
            .Where(w => w.Designation != PartDesignation.None && !string.IsNullOrWhiteSpace(w.Text))
            .Select(w => (Text: w.Text.Trim(), w.Designation))
            .DistinctBy(w => w.Text.ToLowerInvariant())
            .OrderByDescending(w => w.Text.Length)
            .ToArray();
        _written = written
            .Where(w => w.Key != PartDesignation.None && !string.IsNullOrWhiteSpace(w.Value))
            .ToDictionary(w => w.Key, w => w.Value);
    }

    public bool IsEmpty => _words.Length == 0;

    /// <summary>
    /// The designation a word at the start of <paramref name="text"/> names,
    /// ignoring case, with any number written directly after the word,
    /// and the text following it, trimmed.
    /// </summary>
    public bool TryRead(string text, out PartDesignation designation, out int? number, out string rest)
    {
        var trimmed = text.TrimStart();
        foreach (var (word, value) in _words)
        {
            if (!trimmed.StartsWith(word, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var end = word.Length;
            // Only ASCII digits directly after the word count as its number.
            while (end < trimmed.Length && char.IsAsciiDigit(trimmed[end]))
            {
                end++;
            }

            // The word must end at whitespace or at the end of the text. Otherwise it is the start
            // of a longer word, and the next candidate is tried.
            if (end < trimmed.Length && !char.IsWhiteSpace(trimmed[end]))
            {
                continue;
            }

            // If digits follow the word but ShorthandCount.Read returns null for them, this word
            // is rejected and the loop moves on.
            number = end > word.Length ? ShorthandCount.Read(trimmed[word.Length..end]) : null;
            if (end > word.Length && number == null)
            {
                continue;
            }

            designation = value;
            rest = trimmed[end..].Trim();
            return true;
        }

        // On failure, rest is the original text, not the trimmed one.
        designation = PartDesignation.None;
        number = null;
        rest = text;
        return false;
    }

    /// <summary>
    /// Null when no written word was given for the designation.
    /// </summary>
    public string? Write(PartDesignation designation) =>
        _written.GetValueOrDefault(designation);
}
