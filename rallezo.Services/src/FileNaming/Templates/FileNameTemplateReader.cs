using System.Text;
using System.Text.RegularExpressions;

namespace rallezo.Services.FileNaming.Templates;

/// <summary>
/// Reads the values of a template's tokens back out of a file name the template could have made.
/// </summary>
public sealed class FileNameTemplateReader
{
    /// <summary>
    /// The fullest arrangement first, so a name that carries an arranger or orchestrator is read
    /// with them rather than having their text swallowed by a neighbouring token.
    /// </summary>
    private static readonly (bool HasArranger, bool HasOrchestrator)[] Arrangements =
        [(true, true), (true, false), (false, true), (false, false)];

    private readonly (bool HasArranger, bool HasOrchestrator, Regex Pattern)[] _patterns;

    public FileNameTemplateReader(FileNameTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        _patterns = Arrangements
            .Select(a => (a.HasArranger, a.HasOrchestrator, Pattern(template.Flatten(a.HasArranger, a.HasOrchestrator))))
            // Arrangements the template does not tell apart give the same pattern; one is enough.
            .DistinctBy(p => p.Item3.ToString())
            .ToArray();
    }

    /// <summary>
    /// The match of the file name, without its extension, under the first arrangement it fits,
    /// or null when it fits none.
    /// </summary>
    public FileNameTemplateMatch? Match(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return null;
        }

        foreach (var (hasArranger, hasOrchestrator, pattern) in _patterns)
        {
            var match = pattern.Match(fileName);
            if (match.Success)
            {
                return new FileNameTemplateMatch(hasArranger, hasOrchestrator, match);
            }
        }

        return null;
    }

    /// <summary>
    /// Literals must appear as written (in any case) and each token takes the shortest text that
    /// lets the rest fit; a token whose key cannot name a group still takes its text.
    /// </summary>
    private static Regex Pattern(IReadOnlyList<FileNameTemplateNode> nodes)
    {
        var pattern = new StringBuilder("^");
        var named = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            switch (node)
            {
                case FileNameLiteralNode literal:
                    pattern.Append(Regex.Escape(literal.Text));
                    break;
                case FileNameTokenNode token when IsGroupName(token.Key) && named.Add(token.Key):
                    pattern.Append("(?<").Append(token.Key).Append(">.*?)");
                    break;
                case FileNameTokenNode:
                    pattern.Append(".*?");
                    break;
            }
        }

        pattern.Append('$');
        return new Regex(pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }

    private static bool IsGroupName(string key) =>
        key.Length > 0 && (char.IsLetter(key[0]) || key[0] == '_') && key.All(c => char.IsLetterOrDigit(c) || c == '_');
}
