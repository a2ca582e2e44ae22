/*
 * Undoes and redoes one tracked state by swapping: each swap captures the live value, restores the
 * held one, then holds what it captured, so successive swaps alternate between undo and redo.
 */
namespace rallezo.Context.History;

using System.Threading.Tasks;

/// <summary>
/// A change of state that keeps the other side of the swap — the snapshot it is
/// restored from and, once applied, the one it was swapped out for.
/// </summary>
public sealed class StateChange(IHistoryState state, object other) : IHistoryChange {
    private object? _other = other;

    public IHistoryState State { get; } = state;

    /// <summary>
    /// True when the held snapshot already matches the live state.
    /// </summary>
    public bool IsUnchanged => State.IsSame(_other!, State.Capture());

    public async Task SwapAsync(HistorySwap swap) {
        // The capture must come before the restore; in the other order it would hold the restored
        // value and lose the redo.
        var now = State.Capture();
        await State.RestoreAsync(_other!);
        _other = now;
    }
}
