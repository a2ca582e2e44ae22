/*
 * Holds a template as a flat, editable sequence of items for the visual editor.
 * FileNameTemplateItem is one entry: a token, a run of text, or one end of a conditional group,
 * with the two ends sharing a GroupId. FileNameTemplateEditor loads items from parsed markup,
 * writes them back as markup, and inserts, removes and moves them around the current selection.
 * Every move is tried on a copied list first and is allowed only if every group's ends still nest.
 * The Template property parses the current markup anew each time it is read.
 */
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using ReactiveUI;

namespace rallezo.Services.FileNaming.Templates;

/// <summary>
/// One item in what the user is arranging to make their file names: a token, a run of
/// separator text, or an optional piece wrapped around other items.
/// </summary>
public sealed class FileNameTemplateItem : ReactiveObject
{
    /// <summary>
    /// Text is the only thing about an item that can change after it is created, so it alone raises
    /// change notifications.
    /// </summary>
    private string _text;

    /// <summary>
    /// A unique id. Needed because two pieces of text can read exactly the same ("by") and
    /// pickers compare items by equality by default.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Private so items come only from Token, TextItem and Group, which fill in each kind's unused
    /// fields with "" or Guid.Empty.
    /// </summary>
    private FileNameTemplateItem(
        FileNameTemplateItemKind kind,
        string key,
        string text,
        string conditionText,
        Guid groupId)
    {
        Kind = kind;
        Key = key;
        _text = text;
        ConditionText = conditionText;
        GroupId = groupId;
    }

    /// <summary>What this item is.</summary>
    public FileNameTemplateItemKind Kind { get; }

    /// <summary>The token name for a <see cref="FileNameTemplateItemKind.Token"/>, else "".</summary>
    public string Key { get; }

    /// <summary>The text itself. Always "" for a token.</summary>
    public string Text
    {
        get => _text;
        // A null assignment is stored as "", so Text is never null.
        set => this.RaiseAndSetIfChanged(ref _text, value ?? "");
    }

    /// <summary>
    /// The condition a group tests, written as it is written in the template:
    /// "HasArranger" or "!HasArranger". Both ends of a group carry it; "" on text and tokens.
    /// </summary>
    public string ConditionText { get; }

    /// <summary>Ties a group's two ends together. <see cref="Guid.Empty"/> on text and tokens.</summary>
    public Guid GroupId { get; }

    /// <summary>Whether this item is one end of a group.</summary>
    public bool IsMarker => Kind is FileNameTemplateItemKind.GroupStart or FileNameTemplateItemKind.GroupEnd;

    /// <summary>Whether this is a piece of text that is nothing but a line break.</summary>
    public bool IsLineBreak => Kind == FileNameTemplateItemKind.Text && IsLineBreakText(Text);

    /// <summary>Whether the given text is nothing but a line break.</summary>
    public static bool IsLineBreakText(string text) => text is "\n" or "\r\n";

    /// <summary>Whether this group omits its children when the thing is there.</summary>
    public bool Negated => ConditionText.StartsWith('!');

    /// <summary>The condition being tested, or <c>null</c> for one not recognised.</summary>
    public FileNameCondition? Condition =>
        Enum.GetValues<FileNameCondition>()
            .Select(c => (FileNameCondition?)c)
            .FirstOrDefault(c => c.ToString() == (Negated ? ConditionText[1..] : ConditionText));

    /// <summary>A token for the given key.</summary>
    public static FileNameTemplateItem Token(string key) =>
        new(FileNameTemplateItemKind.Token, key, "", "", Guid.Empty);

    /// <summary>Separator text of the user's own.</summary>
    public static FileNameTemplateItem TextItem(string text) =>
        new(FileNameTemplateItemKind.Text, "", text, "", Guid.Empty);

    /// <summary>
    /// A pair of group markers. Inserted together and removed together, so a group always has
    /// both ends by construction rather than by discipline.
    /// </summary>
    public static (FileNameTemplateItem Start, FileNameTemplateItem End) Group(string conditionText)
    {
        // A fresh id for every pair, so two groups with the same condition text stay distinct for
        // Remove, IsNested and GroupNumbers.
        var id = Guid.NewGuid();

        return
        (
            new FileNameTemplateItem(FileNameTemplateItemKind.GroupStart, "", "", conditionText, id),
            new FileNameTemplateItem(FileNameTemplateItemKind.GroupEnd, "", "", conditionText, id)
        );
    }
}

/// <summary>
/// The ordered set of things a file name is made from: tokens, separator text, and optional
/// pieces around them.
///
/// This is the in-memory state behind the file name setting's visual editor. It has no UI
/// dependencies, so the rules for manipulating a template can be tested without a view and
/// the settings view model only has to bind to <see cref="Items"/>.
/// </summary>
/// <remarks>
/// Keeping text as items rather than letting it drift back into the template string is
/// what lets the user move a dash rather than delete it and retype it.
/// </remarks>
public sealed class FileNameTemplateEditor : ReactiveObject
{
    /// <summary>What is selected, for the inspector and for where new items go.</summary>
    private FileNameTemplateItem? _selected;

    /// <summary>Splits text around its line breaks, keeping the breaks as pieces.</summary>
    private static readonly Regex LineBreaks = new(@"(\r\n|\n)", RegexOptions.Compiled);

    /// <summary>The items, in the order they appear in the file name.</summary>
    public ObservableCollection<FileNameTemplateItem> Items { get; } = [];

    /// <summary>What is selected, for the inspector and for where new items go.</summary>
    public FileNameTemplateItem? Selected
    {
        get => _selected;
        set => this.RaiseAndSetIfChanged(ref _selected, value);
    }

    /// <summary>Replaces the items with what the given template contains.</summary>
    public void Load(string? text)
    {
        // Selection is cleared along with the items, since the old selected item is no longer in
        // the list.
        Items.Clear();
        Selected = null;
        // Only the nodes are used; by then a stray end is literal text and an unclosed group has
        // been closed, so the loaded items always nest.
        Load(FileNameTemplate.Parse(text).Nodes);
    }

    /// <summary>
    /// Walks the tree in order, turning each group into its start marker, its children, then its
    /// end marker, so the list stays in document order.
    /// </summary>
    private void Load(IEnumerable<FileNameTemplateNode> nodes)
    {
        foreach (var node in nodes)
        {
            switch (node)
            {
                case FileNameLiteralNode literal:
                    // A line break goes in as a piece of its own, never folded into the
                    // text around it, so it stays editable and removable.
                    foreach (var part in LineBreaks.Split(literal.Text).Where(p => p.Length > 0))
                    {
                        // "a\nb" becomes "a", "\n", "b"; empty pieces, such as before a leading
                        // break, are dropped.
                        Items.Add(FileNameTemplateItem.TextItem(part));
                    }

                    break;

                case FileNameTokenNode token:
                    Items.Add(FileNameTemplateItem.Token(token.Key));
                    break;

                case FileNameConditionalNode group:
                    // The items keep the group's condition text but not its parsed condition,
                    // which Condition works out again when read.
                    var (start, end) = FileNameTemplateItem.Group(group.ConditionText);
                    Items.Add(start);
                    Load(group.Children);
                    Items.Add(end);
                    break;
            }
        }
    }

    /// <summary>The template the current items produce.</summary>
    public string ToText()
    {
        var text = new StringBuilder();

        foreach (var item in Items)
        {
            // Text items are written as they stand, and every kind other than the three named
            // writes "</if>", which covers GroupEnd.
            text.Append(item.Kind switch
            {
                FileNameTemplateItemKind.Token => "<" + item.Key + ">",
                FileNameTemplateItemKind.Text => item.Text,
                FileNameTemplateItemKind.GroupStart => "<if:" + item.ConditionText + ">",
                _ => "</if>",
            });
        }

        return text.ToString();
    }

    /// <summary>
    /// The template the user is arranging.
    ///
    /// Recomputed rather than cached, so it is never one edit behind the items.
    /// </summary>
    public FileNameTemplate Template => FileNameTemplate.Parse(ToText());

    /// <summary>Whether the template still uses the given token anywhere.</summary>
    public bool Uses(string key) => Items.Any(i => i.Kind == FileNameTemplateItemKind.Token && i.Key == key);

    // ---- Inserting ----

    /// <summary>Inserts a token where the selected item is, or at the end.</summary>
    public FileNameTemplateItem InsertToken(string key) => Insert(FileNameTemplateItem.Token(key));

    /// <summary>Inserts a piece of separator text.</summary>
    /// <remarks>
    /// Always a new item, never folded into a neighbour of the same kind.
    /// </remarks>
    public FileNameTemplateItem InsertText(string text) => Insert(FileNameTemplateItem.TextItem(text));

    /// <summary>
    /// Inserts an optional group where the selected item is, or at the end.
    /// The two ends are always inserted together, so a group is never half there.
    /// </summary>
    public FileNameTemplateItem InsertGroup(string conditionText)
    {
        var (start, end) = FileNameTemplateItem.Group(conditionText);
        // Both markers go in side by side, empty, just after the selection; selecting the start
        // then makes the next insert land between them, inside the group.
        var index = InsertIndex();

        Items.Insert(index, start);
        Items.Insert(index + 1, end);
        Selected = start;

        return start;
    }

    private FileNameTemplateItem Insert(FileNameTemplateItem item)
    {
        Items.Insert(InsertIndex(), item);
        Selected = item;
        return item;
    }

    /// <summary>
    /// Just after the selected item, or at the end when nothing is selected or the selection is no
    /// longer in the list; with three items and the middle one selected, that is index 2.
    /// </summary>
    private int InsertIndex()
    {
        var selected = Selected;
        var index = selected is null ? -1 : Items.IndexOf(selected);

        return index < 0 ? Items.Count : index + 1;
    }

    // ---- Removing, moving ----

    /// <summary>
    /// Removes an item. A group's two ends go together; what they wrapped stays in place.
    /// </summary>
    public void Remove(FileNameTemplateItem item)
    {
        // An item not in the list is ignored.
        var index = Items.IndexOf(item);

        if (index < 0)
        {
            return;
        }

        // Removing one end of a group without the other leaves a template that cannot be
        // read back, which is why they are never removed separately.
        var paired = item.IsMarker
            ? Items.Where(i => i.IsMarker && i.GroupId == item.GroupId).ToArray()
            : [item];

        // Taken before removing, so it is the lowest place the removed items held.
        var gap = paired.Min(Items.IndexOf);

        foreach (var removed in paired)
        {
            Items.Remove(removed);
        }

        if (paired.Contains(Selected))
        {
            // The selection moves to the item just before the gap. For example, removing the end
            // of [A, Start, B, End] leaves [A, B] and selects A; a gap at 0 selects the new first
            // item.
            Selected = Items.Count == 0 ? null : Items[Math.Clamp(gap - 1, 0, Items.Count - 1)];
        }
    }

    /// <summary>Whether an item can be moved that way without taking the other's place wrongly.</summary>
    /// <remarks>
    /// A move is allowed only when the template it produces still has every group's two
    /// ends properly nested.
    /// </remarks>
    public bool CanMove(FileNameTemplateItem item, int offset)
    {
        // offset is counted from the item's current place; a target off either end is refused.
        var index = Items.IndexOf(item);
        var target = index + offset;

        if (index < 0 || target < 0 || target >= Items.Count)
        {
            return false;
        }

        // Tried on a copy so a refused move never touches Items. The copy swaps the two places,
        // which for a step of one is what Move does; moving a start marker past its own end gives
        // [End, Start] and fails the nesting check.
        var preview = Items.ToList();
        (preview[index], preview[target]) = (preview[target], preview[index]);

        return IsNested(preview);
    }

    /// <summary>Moves an item one place left (-1) or right (+1).</summary>
    /// <remarks>A no-op where <see cref="CanMove"/> refuses it.</remarks>
    public void Move(FileNameTemplateItem item, int offset)
    {
        if (!CanMove(item, offset))
        {
            return;
        }

        var index = Items.IndexOf(item);
        Items.Move(index, index + offset);
        // The moved item stays selected, so repeated moves keep acting on it.
        Selected = item;
    }

    /// <summary>
    /// Moves the selection by the given number of items, stopping at either end. With nothing
    /// selected, the last item is picked for a move left and the first for a move right.
    /// </summary>
    public void SelectAdjacent(int offset)
    {
        if (Items.Count == 0)
        {
            return;
        }

        // A selection no longer in the list is treated as no selection.
        var index = Selected is null ? -1 : Items.IndexOf(Selected);

        // With five items and index 3 selected, an offset of +4 clamps to 4, the last item.
        Selected = index < 0
            ? Items[offset < 0 ? Items.Count - 1 : 0]
            : Items[Math.Clamp(index + offset, 0, Items.Count - 1)];
    }

    /// <summary>Whether an item can be put where the gap before an index is, without taking it to there wrongly.</summary>
    public bool CanMoveTo(FileNameTemplateItem item, int place)
    {
        var from = Items.IndexOf(item);

        // place runs from 0 to Items.Count, Count being the gap after the last item.
        if (from < 0 || place < 0 || place > Items.Count)
        {
            return false;
        }

        // Counted from where the item is, not from before taking it away: once it has gone,
        // the gap it left moves up one and everything below it with it.
        var to = place > from ? place - 1 : place;

        if (to == from)
        {
            return false;
        }

        var preview = Items.ToList();
        preview.RemoveAt(from);
        // Removing and inserting on the copy matches what Items.Move does, so the check tests
        // exactly the list the move would produce.
        preview.Insert(to, item);

        return IsNested(preview);
    }

    /// <summary>Moves an item to the gap before the item at the given index, or the end.</summary>
    /// <remarks>
    /// By index rather than by item, because drop targets are gaps between items and a gap
    /// between two ends of different groups names no item at all.
    /// </remarks>
    public void MoveTo(FileNameTemplateItem item, int place)
    {
        if (!CanMoveTo(item, place))
        {
            return;
        }

        var from = Items.IndexOf(item);

        // The same index CanMoveTo tested, so the move cannot produce a list that fails the
        // nesting check.
        Items.Move(from, place > from ? place - 1 : place);
        Selected = item;
    }

    /// <summary>
    /// Each end must close the group opened most recently and nothing may stay open; an end with
    /// nothing open, or one closing an outer group first, fails at once.
    /// </summary>
    private static bool IsNested(IEnumerable<FileNameTemplateItem> items)
    {
        var open = new Stack<Guid>();

        foreach (var item in items)
        {
            if (item.Kind == FileNameTemplateItemKind.GroupStart)
            {
                open.Push(item.GroupId);
            }
            else if (item.Kind == FileNameTemplateItemKind.GroupEnd)
            {
                if (open.Count == 0 || open.Pop() != item.GroupId)
                {
                    return false;
                }
            }
        }

        return open.Count == 0;
    }

    /// <summary>
    /// Which group each item belongs to: groups are numbered in the order they open, an item
    /// gets the number of the innermost group around it, a group's markers get its own
    /// number, and items outside every group get <c>null</c>.
    /// </summary>
    public IReadOnlyList<int?> GroupNumbers()
    {
        var numbers = new List<int?>(Items.Count);
        var open = new Stack<int>();
        // Counts groups in the order they open, which gives each one its number.
        var span = 0;

        foreach (var item in Items)
        {
            switch (item.Kind)
            {
                case FileNameTemplateItemKind.GroupStart:
                    // The start gets the new number, which then stays on the stack for its
                    // children.
                    open.Push(span++);
                    numbers.Add(open.Peek());
                    break;

                case FileNameTemplateItemKind.GroupEnd:
                    // An end with no open group gets null rather than a number.
                    numbers.Add(open.Count > 0 ? open.Pop() : null);
                    break;

                default:
                    // For [Start, A, Start, B, End, End, C] the numbers are 0, 0, 1, 1, 1, 0,
                    // null.
                    numbers.Add(open.Count > 0 ? open.Peek() : null);
                    break;
            }
        }

        return numbers;
    }

    /// <summary>Whether the template uses no part of the arranger's name.</summary>
    public bool LeavesOutArranger => !Uses("ArrangerLastName") && !Uses("ArrangerFirstName");

    /// <summary>Whether the template uses no part of the orchestrator's name.</summary>
    public bool LeavesOutOrchestrator => !Uses("OrchestratorLastName") && !Uses("OrchestratorFirstName");
}
