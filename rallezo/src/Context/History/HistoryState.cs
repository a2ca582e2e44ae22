/*
 * Adapts three typed callbacks, which capture a snapshot, restore from one and compare two, into
 * the untyped IHistoryState that steps work with. Snapshots travel as object and are cast back to
 * T when they come back in.
 */
namespace rallezo.Context.History;

using System;
using System.Threading.Tasks;

/// <summary>
/// Binds a host's capture / restore / compare callbacks into a step's IHistoryState.
/// Each host owning real state holds one of these per thing the undo system tracks
/// and feeds it into Begin.
/// </summary>
public sealed class HistoryState<T> : IHistoryState {
    private readonly Func<T> _capture;
    private readonly Func<T, Task> _restore;
    private readonly Func<T, T, bool> _isSame;

    public HistoryState(Func<T> capture, Func<T, Task> restore, Func<T, T, bool> isSame) {
        _capture = capture;
        _restore = restore;
        _isSame = isSame;
    }

    public object Capture() => _capture();
    /// <summary>
    /// The cast throws InvalidCastException when given a snapshot that was not captured as a T.
    /// </summary>
    public Task RestoreAsync(object snapshot) => _restore((T)snapshot);
    public bool IsSame(object a, object b) => _isSame((T)a, (T)b);
}
