/*
 * View models for the file-naming template editor. FileNameTemplateItemViewModel wraps one live
 * template item: it works out the label, icon and tooltip once at construction and translates the
 * accessible name each time it is read. It also carries each chip's editor state, namely
 * selection, dragging, in-place editing with cancel, and a group colour. Text edits write straight
 * through to the item and raise notifications for every property derived from it. The remaining
 * types describe insert-menu entries and problem notices, and a token menu item rebuilds its
 * header when its IsUsed flag changes.
 */
using System.Collections.Generic;
using System.Reactive;
using System.Windows.Input;
using FluentAvalonia.UI.Controls;
using rallezo.Controls;
using rallezo.Lang;
using rallezo.Services.FileNaming.Templates;
using ReactiveUI;

namespace rallezo.ViewModels.Templates;

/// <summary>
/// One row in the naming-scheme editor -- a character of text, a component field, a
/// conditional-group marker, or a line break -- with the translated label, icon, tooltip
/// and accessible name the editor shows for it.
/// </summary>
public sealed class FileNameTemplateItemViewModel : ReactiveObject
{
    /// <summary>
    /// Kept because AccessibleName is translated each time it is read, not once at construction.
    /// </summary>
    private readonly TranslationSource _translationSource;
    private bool _isSelected;
    private bool _isDragging;
    private bool _isEditing;

    public FileNameTemplateItemViewModel(TranslationSource translationSource, FileNameTemplateItem item)
    {
        _translationSource = translationSource;
        Item = item;

        // Worked out once here. A known field shows its translated token name, an unknown key such
        // as "Foo" shows "<Foo>", a group start shows its condition label, and every other kind
        // gets an empty label, which makes HasLabel false.
        Label = item.Kind switch
        {
            FileNameTemplateItemKind.Token => FileNameTokens.IsKnown(item.Key)
                ? translationSource[item.Key]
                : $"<{item.Key}>", // an unknown token stays visible, marked as unknown
            FileNameTemplateItemKind.GroupStart => ConditionLabel(translationSource, item.ConditionText),
            _ => ""
        };

        // The marker kinds are matched first, so the line-break guard only applies to items of any
        // other kind.
        Icon = item.Kind switch
        {
            FileNameTemplateItemKind.GroupStart => "mdi-source-branch",
            FileNameTemplateItemKind.GroupEnd => "mdi-source-merge",
            _ when item.IsLineBreak => "mdi-keyboard-return",
            _ => null
        };

        // Only group ends and line breaks get a tooltip, because their chips show an icon without
        // a label.
        ToolTip = item.Kind == FileNameTemplateItemKind.GroupEnd
            ? translationSource["FileNameGroupEnd"]
            : item.IsLineBreak
                ? translationSource["TemplateLineBreak"]
                : null;
    }

    /// <summary>
    /// The underlying element. It is live, not a copy: editing a character edits the entry
    /// the naming scheme is made of.
    /// </summary>
    public FileNameTemplateItem Item { get; }

    /// <summary>A field's translated token name, a condition marker's translated condition, or empty.</summary>
    public string Label { get; }

    /// <summary>
    /// The icon drawn for condition markers and line breaks, or null for other chips.
    /// </summary>
    public string? Icon { get; }

    /// <summary>Whether the chip has an icon.</summary>
    public bool HasIcon => Icon is not null;

    /// <summary>Whether the chip has a visible name to announce.</summary>
    public bool HasLabel => Label.Length > 0;

    /// <summary>
    /// The tooltip on group-end and line-break chips; other chips have none.
    /// </summary>
    public string? ToolTip { get; }

    /// <summary>
    /// Announced in place of the whole picture, because a screen reader otherwise runs
    /// through every symbol as a lone character.
    /// </summary>
    public string AccessibleName => Item.Kind switch
    {
        FileNameTemplateItemKind.Token => _translationSource.GetStringWithLiteralArguments(
            "FileNameChipField", Label),
        FileNameTemplateItemKind.Text => Item.IsLineBreak
            ? _translationSource["TemplateLineBreak"]
            : Item.Text.Length == 0
                ? _translationSource["FileNameChipEmptyText"]
                : _translationSource.GetStringWithLiteralArguments("FileNameChipText", Item.Text),
        FileNameTemplateItemKind.GroupStart => _translationSource.GetStringWithLiteralArguments(
            "FileNameChipConditionStart", Label),
        _ => _translationSource["FileNameChipConditionEnd"]
    };

    public bool StartedByTyping { get; set; }

    /// <summary>Whether the chip is a component field -- the markers have no value of their own.</summary>
    public bool IsField => Item.Kind == FileNameTemplateItemKind.Token;

    public bool IsText => Item.Kind == FileNameTemplateItemKind.Text;

    /// <summary>Whether the chip's text can be retyped. Line breaks have no text to retype.</summary>
    public bool IsEditableText => IsText && !Item.IsLineBreak;

    /// <summary>Whether the chip is a conditional group's start or end marker.</summary>
    public bool IsMarker => Item.IsMarker;

    /// <summary>A text chip's text; setting it edits the underlying element.</summary>
    public string Text
    {
        get => Item.Text;
        set
        {
            // Comparing first avoids raising notifications when the same text is set again.
            // DisplayText and AccessibleName are both derived from Item.Text, so they are raised
            // alongside Text.
            if (Item.Text != value)
            {
                Item.Text = value;
                this.RaisePropertyChanged();
                this.RaisePropertyChanged(nameof(DisplayText));
                this.RaisePropertyChanged(nameof(AccessibleName));
            }
        }
    }

    /// <summary>The character as drawn, with the space shown rather than rendered blank.</summary>
    public string DisplayText => Item.Text.Replace(' ', '␣');

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    /// <summary>
    /// Whether this row's chip is being dragged.
    /// </summary>
    public bool IsDragging
    {
        get => _isDragging;
        set => this.RaiseAndSetIfChanged(ref _isDragging, value);
    }

    public bool IsEditing
    {
        get => _isEditing;
        private set => this.RaiseAndSetIfChanged(ref _isEditing, value);
    }

    /// <summary>
    /// The snapshot that BeginEdit takes and CancelEdit restores.
    /// </summary>
    private string _textBeforeEditing = "";

    /// <summary>Starts retyping a text chip, remembering its text in case the edit is cancelled.</summary>
    public void BeginEdit()
    {
        // Fields, markers and line breaks never enter editing. A second BeginEdit during an edit
        // leaves the first snapshot in place, so a cancel still returns to the text from before
        // the first call.
        if (IsEditableText && !IsEditing)
        {
            _textBeforeEditing = Text;
            IsEditing = true;
        }
    }

    /// <summary>
    /// Ends editing, keeping the typed text.
    /// </summary>
    public void CommitEdit() => IsEditing = false;

    /// <summary>Abandons an edit, back to the text from before it was begun.</summary>
    public void CancelEdit()
    {
        // Restoring through the Text setter raises the display and accessibility notifications.
        // For example, a chip holding "a" that is begun, retyped to "b" and then cancelled shows
        // "a" again.
        if (IsEditing)
        {
            Text = _textBeforeEditing;
            IsEditing = false;
        }
    }

    /// <summary>
    /// The number of colours a conditional group's chips can be tinted with.
    /// </summary>
    public const int GroupColourCount = 4;

    /// <summary>
    /// When this is null, all four IsColour flags are false and the chip is left untinted.
    /// </summary>
    private int? _groupColour;

    public int? GroupColour
    {
        get => _groupColour;
        set
        {
            // The IsColour flags are derived from this value, so each one is raised whenever it is
            // assigned.
            this.RaiseAndSetIfChanged(ref _groupColour, value);
            this.RaisePropertyChanged(nameof(IsColour0));
            this.RaisePropertyChanged(nameof(IsColour1));
            this.RaisePropertyChanged(nameof(IsColour2));
            this.RaisePropertyChanged(nameof(IsColour3));
        }
    }

    /// <summary>
    /// Each flag is true for exactly one index from 0 to 3. Null, or any value outside that range,
    /// leaves all four false.
    /// </summary>
    public bool IsColour0 => GroupColour == 0;
    public bool IsColour1 => GroupColour == 1;
    public bool IsColour2 => GroupColour == 2;
    public bool IsColour3 => GroupColour == 3;

    /// <summary>Whether the chip is a conditional group's start marker.</summary>
    public bool IsGroupStart => Item.Kind == FileNameTemplateItemKind.GroupStart;

    /// <summary>Whether the chip is a conditional group's end marker.</summary>
    public bool IsGroupEnd => Item.Kind == FileNameTemplateItemKind.GroupEnd;

    /// <summary>
    /// The label of a conditional group with the given condition.
    /// </summary>
    public static string ConditionLabel(TranslationSource translationSource, string conditionText)
    {
        // Matches the stored condition text exactly, so "!Arranger" maps to the
        // FileNameIfNoArranger string. Any other text, such as "Composer", shows as
        // "<if:Composer>".
        return conditionText switch
        {
            "Arranger" => translationSource["FileNameIfArranger"],
            "Orchestrator" => translationSource["FileNameIfOrchestrator"],
            "!Arranger" => translationSource["FileNameIfNoArranger"],
            "!Orchestrator" => translationSource["FileNameIfNoOrchestrator"],
            _ => $"<if:{conditionText}>" // an unknown condition stays visible, marked as unknown
        };
    }

    /// <summary>The offered conditions, in the order the insert menu lists them.</summary>
    public static IReadOnlyList<string> Conditions { get; } =
    [
        "Arranger",
        "Orchestrator",
        "!Arranger",
        "!Orchestrator"
    ];
}

/// <summary>
/// One option of the naming-scheme editor's insert menu: its header, the value it inserts
/// and the command that inserts it.
/// </summary>
public sealed record FileNameInsertOptionViewModel(string Header, string Value, ICommand Command);

/// <summary>
/// A naming-scheme problem to show the user, with its severity.
/// </summary>
public sealed record FileNameTemplateProblemViewModel(
    string Message, FAInfoBarSeverity Severity = FAInfoBarSeverity.Error);

/// <summary>
/// One token of the naming-scheme editor's insert menu, with the command that inserts it.
/// </summary>
public sealed class FileNameTokenMenuItemViewModel : ReactiveObject
{
    private readonly TranslationSource _translationSource;
    private bool _isUsed;

    /// <summary>
    /// The insert command is kept exactly as passed, and IsUsed starts false, so the header begins
    /// without the already-used suffix.
    /// </summary>
    public FileNameTokenMenuItemViewModel(TranslationSource translationSource, string key,
                                          ICommand insert)
    {
        _translationSource = translationSource;
        Key = key;
        Command = insert;
    }

    /// <summary>The component's token, also its key in the translations.</summary>
    public string Key { get; }

    /// <summary>Inserts the component.</summary>
    public ICommand Command { get; }

    /// <summary>
    /// Whether the user's naming scheme already contains this field. Shown in the item's
    /// header rather than disabling the item: a field may appear more than once.
    /// </summary>
    public bool IsUsed
    {
        get => _isUsed;
        // Header is derived from IsUsed, so its change is raised after every assignment.
        set
        {
            this.RaiseAndSetIfChanged(ref _isUsed, value);
            this.RaisePropertyChanged(nameof(Header));
        }
    }

    /// <summary>The translated name, with a suffix while the field is already in use.</summary>
    public string Header => IsUsed
        ? _translationSource.GetString("FileNameAlreadyUsed", _translationSource[Key])
        : _translationSource[Key];
}

/// <summary>
/// One of the naming-scheme editor's insert-menu groups, with its header and items.
/// </summary>
public sealed record FileNameTokenMenuViewModel(
    string Header, IReadOnlyList<FileNameTokenMenuItemViewModel> Items);
