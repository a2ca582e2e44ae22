namespace rallezo.Context.History;

using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// One of the things a step changed, in the form the undo system restores them in.
/// Swapping a change puts back what it replaced and keeps what was there instead,
/// so swapping it again redoes it.
/// </summary>
public interface IHistoryChange {
    /// <summary>
    /// Puts what this change replaced back in its place, and takes that from there,
    /// ready for the change to be swapped again.
    /// </summary>
    Task SwapAsync(HistorySwap swap);

    /// <summary>The files whose contents this change holds on disk.</summary>
    public IReadOnlyCollection<string> Files => [];

    /// <summary>The files this change leaves behind.</summary>
    public IReadOnlyList<FileLeftBehind> LeftBehind => [];

    /// <summary>Bytes this change keeps on disk — charged to the history storage.</summary>
    public long KeptBytes => 0;

    /// <summary>Drops anything this change keeps on disk.</summary>
    public void Discard() {
    }
}
