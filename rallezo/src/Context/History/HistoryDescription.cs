/*
 * Describes a history entry as a translation key plus string arguments, and turns it into text
 * only when asked, by looking the key up in a TranslationSource. Equality and hashing are replaced
 * so that two descriptions with the same key and the same arguments in the same order count as
 * equal, even though the arguments sit in an array. The static fields give one shared instance for
 * each fixed kind of step, and DeletePages builds a new one that carries the page list.
 */
namespace rallezo.Context.History;

using System;
using System.Linq;
using rallezo.Lang;

/// <summary>
/// Localized text for one entry in the history panel. The key goes through the same
/// TranslationSource as every other label; the arguments fill its {0} {1} placeholders.
/// Built where the step is begun, and carried with it.
/// </summary>
public sealed record HistoryDescription(string Key, params string[] Args) {
    /// <summary>Deleting pages names the pages that were deleted.</summary>
    public static HistoryDescription DeletePages(string pages) => new("HistoryDeletePages", pages);

    /// <summary>
    /// The text is produced on every call from the translation passed in, so the record itself
    /// never stores translated text.
    /// </summary>
    public string Text(TranslationSource translation) => translation.GetString(Key, Args);

    /// <summary>
    /// A record's generated equality would compare Args by array reference; comparing element by
    /// element makes two separately built DeletePages("3") descriptions equal.
    /// </summary>
    public bool Equals(HistoryDescription other) => other is not null
        && Key == other.Key
        && Args.AsSpan().SequenceEqual(other.Args);

    /// <summary>
    /// Folds each argument's hash into the key's hash in order, which keeps it consistent with
    /// Equals: equal keys and equal arguments always give equal hashes.
    /// </summary>
    public override int GetHashCode() => Args.Aggregate(Key.GetHashCode(), HashCode.Combine);

    /// <summary>
    /// These fixed kinds take no arguments, so Args is an empty array; a freshly built description
    /// with the same key still equals the shared instance.
    /// </summary>
    public static readonly HistoryDescription EditObjects = new("HistoryEditObjects");
    public static readonly HistoryDescription AddObjects = new("HistoryAddObjects");
    public static readonly HistoryDescription DeleteObjects = new("HistoryDeleteObjects");

    public static readonly HistoryDescription MovePages = new("HistoryMovePages");
    public static readonly HistoryDescription InsertPages = new("HistoryInsertPages");
    public static readonly HistoryDescription DuplicatePages = new("HistoryDuplicatePages");

    public static readonly HistoryDescription AddFoldout = new("HistoryAddFoldout");
    public static readonly HistoryDescription RemoveFoldouts = new("HistoryRemoveFoldouts");

    public static readonly HistoryDescription RotatePages = new("HistoryRotatePages");
    public static readonly HistoryDescription CropPages = new("HistoryCropPages");
    public static readonly HistoryDescription UncropPages = new("HistoryUncropPages");
    public static readonly HistoryDescription DeskewPages = new("HistoryDeskewPages");

    public static readonly HistoryDescription AddFiles = new("HistoryAddFiles");
    public static readonly HistoryDescription RemoveFiles = new("HistoryRemoveFiles");
    public static readonly HistoryDescription ReorderFiles = new("HistoryReorderFiles");
    public static readonly HistoryDescription GenerateTacets = new("HistoryGenerateTacets");
    public static readonly HistoryDescription SplitFiles = new("HistorySplitFiles");
    public static readonly HistoryDescription RenameFiles = new("HistoryRenameFiles");

    public static readonly HistoryDescription EditWorkDetails = new("HistoryEditWorkDetails");
    public static readonly HistoryDescription EditParts = new("HistoryEditParts");
    public static readonly HistoryDescription EditFileDetails = new("HistoryEditFileDetails");
    public static readonly HistoryDescription MarkSplitPoints = new("HistoryMarkSplitPoints");

    public static readonly HistoryDescription ChangePrintSettings = new("HistoryChangePrintSettings");

    public static readonly HistoryDescription SaveEdits = new("HistorySaveEdits");
}
