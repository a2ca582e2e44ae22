/*
 * Represents one node of the change tree shown for a domain. A plan item node carries the item's
 * description and its field-change children. A field-change node carries a label, change text and
 * optional icon glyphs, and has no children. The two static factories are the only ways to create
 * a node, and only ForFieldChange sets the icon properties.
 */
using System.Collections.Generic;

namespace rallezo.ViewModels.Settings.Transfer;

public sealed class SettingsImportTreeNodeViewModel
{
    private SettingsImportTreeNodeViewModel(
        string text,
        string fieldLabel,
        string changeText,
        bool isFieldChange,
        IReadOnlyList<SettingsImportTreeNodeViewModel> children
    )
    {
        Text = text;
        FieldLabel = fieldLabel;
        ChangeText = changeText;
        IsFieldChange = isFieldChange;
        Children = children;
        // Plan item nodes with children start expanded, while field-change nodes and empty plan
        // items start collapsed.
        IsExpanded = !isFieldChange && Children.Count > 0;
    }

    public string Text { get; }
    public string FieldLabel { get; }
    public string ChangeText { get; }
    public string OldIconGlyph { get; private init; } = string.Empty;
    public string NewIconGlyph { get; private init; } = string.Empty;
    public bool CanShowIconPreview { get; private init; }
    /// <summary>
    /// A field change shows text only when no icon preview is available.
    /// </summary>
    public bool ShowTextChange => IsFieldChange && !CanShowIconPreview;
    public bool IsFieldChange { get; }
    public bool IsPlanItem => !IsFieldChange;
    public bool IsExpanded { get; set; }
    public IReadOnlyList<SettingsImportTreeNodeViewModel> Children { get; }

    public static SettingsImportTreeNodeViewModel ForPlanItem(
        string description,
        IReadOnlyList<SettingsImportTreeNodeViewModel> children
    ) => new(description, string.Empty, string.Empty, false, children);

    public static SettingsImportTreeNodeViewModel ForFieldChange(
        SettingsImportFieldChangeViewModel change
    ) => new(string.Empty, change.Label, change.ChangeText, true, []) { OldIconGlyph = change.OldIconGlyph, NewIconGlyph = change.NewIconGlyph, CanShowIconPreview = change.CanShowIconPreview };
}
