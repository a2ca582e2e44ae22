/*
 * Decides whether a conditional block is rendered by picking the arranger or orchestrator flag
 * from the parsed Condition and flipping it when the block is negated.
 */
using System.Collections.Generic;

namespace rallezo.Services.FileNaming.Templates;

/// <summary>
/// Block with content <see cref="Children"/> rendered only if
/// <see cref="Condition"/> holds.
/// </summary>
/// <param name="ConditionText">Raw condition text.</param>
/// <param name="Condition">
/// Recognised condition, or <c>null</c> if the text is not supported; such a
/// block is never rendered.
/// </param>
/// <param name="Negated">Block is rendered when the condition is <c>false</c>.</param>
public sealed record FileNameConditionalNode(
    string ConditionText,
    FileNameCondition? Condition,
    bool Negated,
    IReadOnlyList<FileNameTemplateNode> Children) : FileNameTemplateNode
{
    /// <summary>Whether <see cref="Children"/> are rendered for the given file data.</summary>
    public bool Holds(bool hasArranger, bool hasOrchestrator)
    {
        // The inequality with Negated acts as an exclusive or: hasArranger false with Negated true
        // gives true. A null or unlisted Condition falls to the discard arm and gives false even
        // when negated.
        bool taken = Condition switch
        {
            FileNameCondition.Arranger => hasArranger != Negated,
            FileNameCondition.Orchestrator => hasOrchestrator != Negated,
            _ => false
        };
        return taken;
    }
}
