/*
 * Turns template markup into a tree of literal, token and conditional nodes, collecting problems
 * rather than failing, and turns such a tree back into markup with ToText. Parse walks the text
 * once, using a stack of open groups to decide which child list each node goes into. Flatten
 * resolves the groups against the arranger and orchestrator flags and joins literals that end up
 * side by side. Expand, Render and Uses all start from that flattened list.
 * InvalidFileNameCharacters and Contains walk the unresolved tree instead, so every branch counts
 * whatever the flags are.
 */
using System.Text;

namespace rallezo.Services.FileNaming.Templates;

/// <summary>
/// The user's file name template: what a printed part is called when it is downloaded.
///
/// It is plain text with tokens, so it lives naturally in a text setting and the help about
/// it can show it as it is typed:
///
/// <code>
///   &lt;Title> - &lt;PartAbbreviation>.pdf
///   &lt;Arranger>&lt;if:HasArranger>.arr.&lt;ArrangerFirstName>&lt;ArrangerLastName>&lt;/if>.pdf
/// </code>
/// </summary>
/// <remarks>
/// The pieces are conditional as a whole, not field by field. Because a name is optional,
/// writing the separators field by field would leave them behind for the empty ones.
/// "by &lt;EachComposer>" reads naturally and the separators disappear with the names they
/// belonged to.
/// </remarks>
public sealed class FileNameTemplate
{
    /// <summary>Opens a conditional group: "&lt;if:HasArranger>".</summary>
    private const string IfPrefix = "if:";

    /// <summary>Closes the most recent group: "&lt;/if>".</summary>
    private const string EndIf = "/if";

    /// <param name="text">
    /// The template's own markup, kept for diagnostics and for <see cref="ToText"/>.
    /// </param>
    private FileNameTemplate(
        string text,
        IReadOnlyList<FileNameTemplateNode> nodes,
        IReadOnlyList<FileNameTemplateDiagnostic> diagnostics)
    {
        // Instances come only from Parse, so the nodes and diagnostics always describe this same
        // text.
        Text = text;
        Nodes = nodes;
        Diagnostics = diagnostics;
    }

    /// <summary>The template as the user wrote it.</summary>
    public string Text { get; }

    /// <summary>The template as a tree.</summary>
    public IReadOnlyList<FileNameTemplateNode> Nodes { get; }

    /// <summary>Problems found while reading the template; empty when it is clean.</summary>
    public IReadOnlyList<FileNameTemplateDiagnostic> Diagnostics { get; }

    /// <summary>Reads a template. Never throws -- problems come back as diagnostics.</summary>
    public static FileNameTemplate Parse(string? text)
    {
        // A null template reads as an empty one, giving no nodes and no diagnostics.
        text ??= "";

        var problems = new List<FileNameTemplateDiagnostic>();
        var nodes = new List<FileNameTemplateNode>();

        // A stack rather than a recursive descent parser, because a stray "</if>" and a
        // group that is missing its "</if>" are both input a user can have typed, and the
        // rest of the template should survive either. Every group opened is remembered,
        // and whatever is still open at the end is closed there with a diagnostic at the
        // place it was opened.
        var open = new Stack<(List<FileNameTemplateNode> Into, string Text, FileNameCondition? Condition, bool Negated, int At)>();

        // Plain characters gather here until a token or group boundary flushes them as a single
        // literal node, so a run of text is one node and not one per character.
        var literal = new StringBuilder();
        // The list new nodes go into: the top-level list, or the children of the innermost open
        // group.
        var current = nodes;

        // Called before every structural node so the pending text lands ahead of it in the same
        // list; an empty buffer adds nothing, so no empty literals appear.
        void FlushLiteral()
        {
            if (literal.Length == 0)
            {
                return;
            }

            current.Add(new FileNameLiteralNode(literal.ToString()));
            literal.Clear();
        }

        var index = 0;
        while (index < text.Length)
        {
            // Only an angle bracket opens a token or a group. Anything else is literal,
            // so "Director" + "-" just works without the separator needing tokenising.
            var close = text[index] == '<' ? text.IndexOf('>', index + 1) : -1;

            // An "<" with no ">" after it, or with another "<" before its ">", is literal
            // too, rather than being swallowed up as a failed token.
            var opening = text[index] == '<' ? text.IndexOf('<', index + 1) : -1;

            // For example, in "a<b<c>" the first "<" finds ">" at 5 and another "<" at 3, which
            // comes first, so it stays literal; scanning then resumes at "b" and "<c>" becomes a
            // token.
            if (close < 0 || (opening >= 0 && opening < close))
            {
                literal.Append(text[index]);
                index++;
                continue;
            }

            // inner is the text between the brackets and raw the whole bracketed run, which
            // diagnostics quote.
            var inner = text[(index + 1)..close];
            var raw = text[index..(close + 1)];

            if (inner.StartsWith(IfPrefix, StringComparison.Ordinal))
            {
                FlushLiteral();

                var conditionText = inner[IfPrefix.Length..];
                // "<if:!HasArranger>" gives conditionText "!HasArranger", negated true, and name
                // "HasArranger"; the match against the enum names is exact and case sensitive.
                var negated = conditionText.StartsWith('!');
                var name = negated ? conditionText[1..] : conditionText;

                var condition = Enum.GetValues<FileNameCondition>()
                    .Select(c => (FileNameCondition?)c)
                    .FirstOrDefault(c => c.ToString() == name);

                if (condition is null)
                {
                    problems.Add(new FileNameTemplateDiagnostic(
                        FileNameTemplateProblem.UnknownCondition, index, raw));
                }

                // The group is opened even when its condition is unknown, so its "</if>" still
                // pairs with it; the node then carries a null condition. The parent list is saved
                // on the stack and a fresh list collects the children.
                open.Push((current, conditionText, condition, negated, index));
                current = [];
            }
            else if (inner == EndIf)
            {
                if (open.Count == 0)
                {
                    problems.Add(new FileNameTemplateDiagnostic(
                        FileNameTemplateProblem.StrayGroupEnd, index, raw));
                    // The stray end stays in the running literal, not in a node of its own, so it
                    // sits in the same literal as its neighbours and ToText writes it back
                    // unchanged.
                    literal.Append(raw);
                }
                else
                {
                    FlushLiteral();
                    // CloseGroup attaches the finished children to the saved parent list and makes
                    // that list current again.
                    current = CloseGroup(open.Pop(), current);
                }
            }
            else
            {
                FlushLiteral();

                // An unknown token is still added as a node, so it survives in the tree and in
                // ToText.
                if (!FileNameTokens.IsKnown(inner))
                {
                    problems.Add(new FileNameTemplateDiagnostic(
                        FileNameTemplateProblem.UnknownToken, index, raw));
                }

                current.Add(new FileNameTokenNode(inner));
            }

            // Resume just past the ">"; a bracket consumed as a token is never reconsidered as
            // literal.
            index = close + 1;
        }

        // Text after the last token would otherwise be lost.
        FlushLiteral();

        // Innermost groups come off first, so each is nested into the one around it, and the
        // outermost ends up in the top-level list; the diagnostic points back to where the group
        // opened.
        while (open.Count > 0)
        {
            var group = open.Pop();
            problems.Add(new FileNameTemplateDiagnostic(
                FileNameTemplateProblem.UnclosedGroup, group.At, "<" + IfPrefix + group.Text + ">"));
            current = CloseGroup(group, current);
        }

        return new FileNameTemplate(text, nodes, problems);
    }

    /// <summary>
    /// Shared by a normal "&lt;/if&gt;" and by the end-of-text cleanup, so both build the same
    /// conditional node.
    /// </summary>
    private static List<FileNameTemplateNode> CloseGroup(
        (List<FileNameTemplateNode> Into, string Text, FileNameCondition? Condition, bool Negated, int At) group,
        List<FileNameTemplateNode> contents)
    {
        group.Into.Add(new FileNameConditionalNode(group.Text, group.Condition, group.Negated, contents));
        return group.Into;
    }

    /// <summary>The markup the given nodes are written as.</summary>
    public static string ToText(IEnumerable<FileNameTemplateNode> nodes)
    {
        // Every group is written with its "</if>", so a group Parse closed at the end of the text
        // gains an explicit end when written back.
        var text = new StringBuilder();

        void Write(IEnumerable<FileNameTemplateNode> sequence)
        {
            foreach (var node in sequence)
            {
                switch (node)
                {
                    case FileNameLiteralNode literal:
                        text.Append(literal.Text);
                        break;
                    case FileNameTokenNode token:
                        text.Append('<').Append(token.Key).Append('>');
                        break;
                    case FileNameConditionalNode group:
                        // The condition text is written as it was read, including any "!" and any
                        // unrecognised name, so an unknown condition comes back unchanged.
                        text.Append('<').Append(IfPrefix).Append(group.ConditionText).Append('>');
                        Write(group.Children);
                        text.Append('<').Append(EndIf).Append('>');
                        break;
                }
            }
        }

        Write(nodes);
        return text.ToString();
    }

    /// <summary>
    /// The template's nodes with its conditional groups resolved and neighbouring literals
    /// joined.
    /// </summary>
    /// <remarks>
    /// Flattening is where the pieces knit together. Dropping a group can leave a literal
    /// standing against the group, and the two of them read as one run of text.
    /// </remarks>
    public IReadOnlyList<FileNameTemplateNode> Flatten(bool hasArranger, bool hasOrchestrator)
    {
        // A group whose condition fails contributes nothing; one that holds is replaced by its
        // children, recursively, so the result has no conditional nodes.
        var flat = new List<FileNameTemplateNode>();

        void Emit(IEnumerable<FileNameTemplateNode> sequence)
        {
            foreach (var node in sequence)
            {
                switch (node)
                {
                    case FileNameConditionalNode group:
                        if (group.Holds(hasArranger, hasOrchestrator))
                        {
                            Emit(group.Children);
                        }

                        break;

                    case FileNameLiteralNode literal:
                        // For example, "A", a group dropped by the flags, then "B" give one
                        // literal "AB" rather than two; literals from inside a kept group join
                        // those outside it the same way.
                        if (flat.Count > 0 && flat[^1] is FileNameLiteralNode previous)
                        {
                            flat[^1] = new FileNameLiteralNode(previous.Text + literal.Text);
                        }
                        else
                        {
                            flat.Add(node);
                        }

                        break;

                    default:
                        flat.Add(node);
                        break;
                }
            }
        }

        // The result is built afresh on every call; Expand, Render and Uses each flatten again.
        Emit(Nodes);
        return flat;
    }

    /// <summary>
    /// The template with its tokens still in place and its conditional groups resolved:
    /// what the user picked, minus everything their selections made moot.
    /// </summary>
    /// <remarks>
    /// Picking "arranger last name first" must not leave a stray comma behind it for someone
    /// who asked for no arranger at all -- a file name is too small a thing to ask anyone to
    /// tidy. A group stands or falls as a whole, not field by field: "by &lt;Each
    /// Composer>" reads naturally, and field by field it could not be written without a
    /// separator, which would then outlive its names.
    /// </remarks>
    public string Expand(bool hasArranger, bool hasOrchestrator) =>
        ToText(Flatten(hasArranger, hasOrchestrator));

    /// <summary>
    /// The file name to produce. Tokens that resolve to nothing keep their angle brackets,
    /// so a typo is visible in the result rather than silently dropped.
    /// </summary>
    public string Render(bool hasArranger, bool hasOrchestrator, Func<string, string> resolve)
    {
        // Only literals and tokens can appear after flattening, so the empty arm adds nothing in
        // practice.
        var text = new StringBuilder();

        foreach (var node in Flatten(hasArranger, hasOrchestrator))
        {
            text.Append(node switch
            {
                FileNameLiteralNode literal => literal.Text,
                FileNameTokenNode token => resolve(token.Key) ?? "<" + token.Key + ">",
                _ => ""
            });
        }

        // With resolve returning null for a key "Foo", the name contains "<Foo>" where the value
        // would be.
        return text.ToString();
    }

    /// <summary>Whether the template still refers to the given token.</summary>
    public bool Uses(string key, bool hasArranger, bool hasOrchestrator) =>
        Flatten(hasArranger, hasOrchestrator).OfType<FileNameTokenNode>().Any(t => t.Key == key);

    /// <summary>
    /// The characters this template could produce that a download cannot be named with.
    ///
    /// Only what is there now: a field filled in later is sanitised as it is renamed, so
    /// warning about it here would cry wolf about file names that come out fine.
    /// </summary>
    public IReadOnlyList<char> InvalidFileNameCharacters()
    {
        // Tokens are skipped, and groups are searched whatever the flags, so text in any branch is
        // reported.
        var found = new List<char>();

        void Collect(IEnumerable<FileNameTemplateNode> nodes)
        {
            foreach (var node in nodes)
            {
                switch (node)
                {
                    case FileNameLiteralNode literal:
                        // A character already in found is not added again, so each one is listed
                        // once, in the order it first appears.
                        found.AddRange(literal.Text.Where(c => PortableFileName.IsInvalid(c) && !found.Contains(c)));
                        break;

                    case FileNameConditionalNode group:
                        Collect(group.Children);
                        break;
                }
            }
        }

        Collect(Nodes);
        return found;
    }

    /// <summary>Whether the template still refers to the given token anywhere.</summary>
    public bool Contains(string key)
    {
        // Unlike Uses, this searches every group without resolving conditions, so a token used
        // only in a dropped branch still counts.
        bool Scan(IEnumerable<FileNameTemplateNode> nodes) => nodes.Any(n => n switch
        {
            FileNameTokenNode token => token.Key == key,
            FileNameConditionalNode group => Scan(group.Children),
            _ => false
        });

        return Scan(Nodes);
    }
}
