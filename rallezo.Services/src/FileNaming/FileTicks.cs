/*
 * Sets the tick state of listed files. One call ticks or unticks a contiguous range from an anchor
 * to the clicked file, and the other sets every file to the same state. Neither keeps state, so
 * the caller tracks the anchor.
 */
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.FileNaming;

/// <summary>
/// Selection changes on a file list.
/// </summary>
public static class FileTicks
{
    /// <summary>Ticks/unticks a contiguous range between the anchor file and the clicked
    /// file. Without a usable anchor only the clicked file changes.
    /// </summary>
    /// <param name="files">The files to tick or untick.</param>
    /// <param name="anchor">The anchor of the range.</param>
    /// <param name="clicked">The clicked file.</param>
    /// <param name="ticked">Whether the clicked file is now ticked.</param>
    public static void TickRange(IList<IFile> files, IFile? anchor, IFile clicked, bool ticked)
    {
        // A clicked file that is not in the list changes nothing, not even itself.
        var index = files.IndexOf(clicked);
        if (index < 0)
            return;

        // A null or unlisted anchor shrinks the range to the clicked file alone. Direction does
        // not matter: an anchor at 5 and a click at 2 set indices 2 through 5.
        var other = anchor is null ? -1 : files.IndexOf(anchor);
        var start = other < 0 ? index : other;
        var lo = Math.Min(start, index);
        var hi = Math.Max(start, index);

        for (var i = lo; i <= hi; i++)
            files[i].IsSelected = ticked;
    }

    /// <summary>The single "toggle all" rule, decided by current state so a partial selection
    /// reads as a way to fill it up: anything missing -> select all, else select none.
    /// </summary>
    /// <param name="files">The files to toggle.</param>
    public static void ToggleAll(IReadOnlyCollection<IFile> files)
    {
        var select = files.Any(f => !f.IsSelected);
        foreach (var f in files)
            f.IsSelected = select;
    }
}
