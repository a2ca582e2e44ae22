using System.Globalization;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.FileNaming;

/// <summary>
/// Reads which part designation a name is written with, such as "Solo Cornet" for the section name
/// "Cornet", by writing each name with each designation in each language and comparing.
/// </summary>
public static class DesignatedNames
{
    /// <summary>
    /// The designations a name can be written with; None, Auto and Unknown have no words.
    /// </summary>
    private static readonly PartDesignation[] Designations = Enum.GetValues<PartDesignation>()
        .Where(d => d is not (PartDesignation.None or PartDesignation.Auto or PartDesignation.Unknown))
        .ToArray();

    /// <summary>
    /// The designation <paramref name="text"/> is written with, or None. The text counts when it
    /// is a designated name, ignoring case, or starts with one followed by something other than a
    /// letter. Languages are tried in the order given and the first that knows the text decides;
    /// within a language the longest designated name wins.
    /// </summary>
    public static PartDesignation Find(
        string? text,
        IReadOnlyCollection<string> names,
        IEnumerable<(CultureInfo Culture, PartDesignationPatterns Patterns)> languages,
        bool abbreviated)
    {
        if (string.IsNullOrWhiteSpace(text) || names.Count == 0)
        {
            return PartDesignation.None;
        }

        var part = text.Trim();
        foreach (var (culture, patterns) in languages)
        {
            var found = Designations
                .SelectMany(designation => names
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .Select(name => (Designation: designation, Written: patterns.Format(designation, name, abbreviated, culture)?.Trim())))
                .Where(candidate => !string.IsNullOrEmpty(candidate.Written) && Starts(part, candidate.Written!, culture))
                .OrderByDescending(candidate => candidate.Written!.Length)
                .Select(candidate => candidate.Designation)
                .FirstOrDefault();
            if (found != PartDesignation.None)
            {
                return found;
            }
        }

        return PartDesignation.None;
    }

    private static bool Starts(string part, string written, CultureInfo culture) =>
        part.StartsWith(written, true, culture)
        && (part.Length <= written.Length || !char.IsLetter(part[written.Length]));
}
