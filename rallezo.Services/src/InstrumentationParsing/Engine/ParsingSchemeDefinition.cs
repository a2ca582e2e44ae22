/*
 * Describes a naming scheme's punctuation and segments. Each Primary, Secondary, Left and Right
 * property takes the first entry of its list and falls back to a fixed default when the list is
 * empty. The bracket-character properties join all the bracket entries so they can be used as one
 * set of characters.
 */
using System.Collections.Generic;
using System.Linq;

namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// The structure a naming scheme is built from: the separators used between units,
/// the bracket characters, and the <see cref="Segments"/> that carve a name apart.
/// </summary>
public sealed record ParsingSchemeDefinition(
    string Name,
    IReadOnlyList<string> PrimarySeparators,
    IReadOnlyList<string> SecondarySeparators,
    IReadOnlyList<string> TertiarySeparators,
    IReadOnlyList<string> LeftBrackets,
    IReadOnlyList<string> RightBrackets,
    IReadOnlyList<ParsingSegmentDefinition> Segments)
{
    /// <summary>Primary separator — the first of <see cref="PrimarySeparators"/>, " - " when none.</summary>
    public string PrimarySeparator => PrimarySeparators.FirstOrDefault() ?? " - ";

    /// <summary>Secondary separator — the first of <see cref="SecondarySeparators"/>, " " when none.</summary>
    public string SecondarySeparator => SecondarySeparators.FirstOrDefault() ?? " ";

    /// <summary>
    /// FirstOrDefault yields null for an empty list, so "[" applies; a null first entry also falls
    /// back to it.
    /// </summary>
    public string LeftBracket => LeftBrackets.FirstOrDefault() ?? "[";

    /// <summary>
    /// Falls back to "]" in the same way, so it is independent of LeftBracket and the two may not
    /// pair up.
    /// </summary>
    public string RightBracket => RightBrackets.FirstOrDefault() ?? "]";

    /// <summary>All recognised left-bracket characters concatenated (e.g. "[*{").</summary>
    public string LeftBracketCharacters => string.Concat(LeftBrackets);

    /// <summary>All recognised right-bracket characters concatenated (e.g. "]*}").</summary>
    public string RightBracketCharacters => string.Concat(RightBrackets);
}
