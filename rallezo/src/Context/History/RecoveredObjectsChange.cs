/*
 * Records an undoable change to the per-file hidden object ids held on the canvas context. Between
 * compares two snapshots file by file and keeps only the files whose id sets differ. For each such
 * file it stores the earlier set, or null when the file had no entry. SwapAsync writes those
 * stored sets into the live dictionary and keeps the sets it replaced, so each call flips the
 * canvas between the two states and the next call reverses it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Context.History;

/// <summary>
/// Undoable/redoable toggle for individual reference objects' "hide on current
/// page" overrides. These live in <see cref="rallezo.Context.Canvas.CanvasContext.RecoveredObjectIds"/>
/// - an editor-session-only store, deliberately outside <see cref="rallezo.Services.Project.Models.ProjectModel"/>.
/// </summary>
public sealed class RecoveredObjectsChange : IHistoryChange
{
    // Ids that sit "on the other side" of the history entry being reverted to: the state that
    // was live <i>before</i> this change when constructed with the "after" state, and vice
    // versa once <see cref="SwapAsync"/> has run in either direction.
    private Dictionary<IFile, IReadOnlySet<Guid>> _other;

    private RecoveredObjectsChange(Dictionary<IFile, IReadOnlySet<Guid>> other)
    {
        _other = other;
    }

    /// <summary>Returns a change covering the difference between two <see cref="CanvasContext.RecoveredObjectIds"/> snapshots,
    /// or <c>null</c> if they are identical (no entry is recorded then). Compares per file - only an actual per-file
    /// change (regardless of whether the new set holds more or fewer ids than before, or the entry is added or removed)
    /// counts, see <see cref="SameIds"/>.</summary>
    public static RecoveredObjectsChange? Between(
        ImmutableDictionary<IFile, IReadOnlySet<Guid>> before,
        ImmutableDictionary<IFile, IReadOnlySet<Guid>> after)
    {
        // Files are matched by reference on both sides, and a file present only in after gets a
        // null before value, which SwapAsync turns into a removal. Example: before {A:{1}} and
        // after {A:{1,2}, B:{3}} give {A:{1}, B:null}.
        Dictionary<IFile, IReadOnlySet<Guid>> changed = before.Keys
            .Union<IFile>(after.Keys, ReferenceEqualityComparer.Instance)
            .Where(file => !SameIds(before.GetValueOrDefault(file), after.GetValueOrDefault(file)))
            .ToDictionary<IFile, IFile, IReadOnlySet<Guid>>(file => file, file => before.GetValueOrDefault(file), ReferenceEqualityComparer.Instance);

        return changed.Count > 0 ? new RecoveredObjectsChange(changed) : null;
    }

    public Task SwapAsync(HistorySwap swap)
    {
        ImmutableDictionary<IFile, IReadOnlySet<Guid>> picture = swap.Canvas.RecoveredObjectIds;
        var reverse = new Dictionary<IFile, IReadOnlySet<Guid>>(ReferenceEqualityComparer.Instance);

        foreach ((IFile file, IReadOnlySet<Guid>? ids) in _other)
        {
            // The value currently live for this file is saved first, so the next swap can put it
            // back; a missing entry is saved as null.
            reverse[file] = picture.GetValueOrDefault(file);
            // A null stored set means the file had no entry on that side, so the key is removed
            // rather than set to an empty set.
            picture = ids is null
                ? picture.Remove(file)
                : picture.SetItem(file, ids);
        }

        swap.Canvas.RecoveredObjectIds = picture;
        // Only the files in _other are touched; entries for other files in the live dictionary
        // stay as they are.
        _other = reverse;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Two nulls, or the same instance, count as equal, while a null against an empty set counts as
    /// different.
    /// </summary>
    private static bool SameIds(IReadOnlySet<Guid>? a, IReadOnlySet<Guid>? b)
        => ReferenceEquals(a, b) || (a is not null && b is not null && a.SetEquals(b));
}
