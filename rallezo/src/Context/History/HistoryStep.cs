/*
 * Holds a finished step as its description, the place where it was made and a fixed list of its
 * changes. It answers questions across all of those changes: whether any of them touched the
 * canvas or recovered objects, which files they hold on disk and how many bytes they keep. Discard
 * passes the request on to every change.
 */
namespace rallezo.Context.History;

using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One finished step — the row that goes on the history stack: its description,
/// where it was made, and the changes it made.
/// </summary>
public sealed class HistoryStep(
    HistoryDescription description,
    HistoryLocation location,
    IEnumerable<IHistoryChange> changes
) {
    public HistoryDescription Description { get; } = description;
    public HistoryLocation Location { get; } = location;
    /// <summary>
    /// ToList copies the sequence once, so the step neither re-runs a lazy query nor follows later
    /// edits to the caller's collection.
    /// </summary>
    public List<IHistoryChange> Changes { get; } = changes.ToList();

    /// <summary>The step changed objects on the canvas or recovered objects.</summary>
    public bool ChangesCanvas => Changes.Any(c => c is CanvasChange or RecoveredObjectsChange);

    /// <summary>Every file the step's changes hold on disk.</summary>
    public IEnumerable<string> Files => Changes.SelectMany(c => c.Files);

    /// <summary>Disk the step holds — the bytes a discard of it gives back.</summary>
    public long KeptBytes => Changes.Sum(c => c.KeptBytes);

    /// <summary>Drops anything the step's changes keep on disk.</summary>
    public void Discard() {
        foreach (var change in Changes) {
            change.Discard();
        }
    }
}
