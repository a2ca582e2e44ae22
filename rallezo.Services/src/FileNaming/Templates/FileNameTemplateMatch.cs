/*
 * Pairs a regular expression match of a file name with the arranger and orchestrator flags it was
 * matched under, and reads each token's captured text from the named group of the same name.
 */
using System.Text.RegularExpressions;

namespace rallezo.Services.FileNaming.Templates;

/// <summary>
/// A file name matched against a template, with the conditions it was matched under.
/// </summary>
/// <param name="HasArranger">Whether a person is filed in the arranger slot.</param>
/// <param name="HasOrchestrator">Whether a person is filed in the orchestrator slot.</param>
/// <param name="Match">The result of matching the file name.</param>
public sealed record FileNameTemplateMatch(bool HasArranger, bool HasOrchestrator, Match Match)
{
    /// <summary>
    /// The value captured for a token's group.
    /// </summary>
    /// <remarks>
    /// A token with no such group reads as "", the same as one whose group went unmatched,
    /// so reading one never throws.
    /// </remarks>
    public string Value(string key)
    {
        var group = Match.Groups[key];
        // The pattern also covers a null group, so any group other than a matched one gives "".
        return group is { Success: true } ? group.Value : "";
    }
}
