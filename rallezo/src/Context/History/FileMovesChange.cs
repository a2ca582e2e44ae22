/*
 * Undoes or redoes a batch of renames by moving each file the other way, and flips direction after
 * every successful swap. Every move is first checked against the disk and against the steps before
 * it in the batch, and only then are files moved. If a move fails, the moves already done are
 * reversed, and any that cannot be reversed are kept in _stuck. LeftBehind pairs each move that is
 * not stuck with the path it belongs at and the path it now sits at.
 */
using rallezo.Services.Helpers;
using rallezo.Services.History;

namespace rallezo.Context.History;

public sealed class FileMovesChange : IHistoryChange
{
    /// <summary>
    /// True while the files sit at their To paths, so the next swap moves them back to From.
    /// </summary>
    private bool _moved = true;

    // Moves that could not be rolled back after a failed swap.
    private readonly HashSet<FileMove> _stuck =
        new(ReferenceEqualityComparer.Instance);

    public FileMovesChange(IEnumerable<FileMove> moves) => Moves = moves.ToList();

    public IReadOnlyList<FileMove> Moves { get; }

    public IReadOnlyCollection<string> Files => Moves.SelectMany(m => new[] {m.From, m.To}).ToList();

    public IReadOnlyList<FileLeftBehind> LeftBehind =>
        Moves.Where(m => !_stuck.Contains(m))
            .Select(m => _moved ? new FileLeftBehind(m.From, m.To) : new FileLeftBehind(m.To, m.From))
            .ToList();

    public async Task SwapAsync(HistorySwap swap)
    {
        _stuck.Clear();
        // Undoing runs in reverse order so that chains unwind correctly, and redoing runs in the
        // recorded order.
        var moves = _moved
            ? Moves.Reverse().Select(m => (Current: m.To, m.From, m.Moved, File: m)).ToList()
            : Moves.Select(m => (Current: m.From, m.To, m.Moved, File: m)).ToList();
        await Task.Run(() =>
        {
            // Paths differing only in case are treated as the same path on Windows and macOS, and
            // as different paths elsewhere.
            var comparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal;
            // Maps a path to whether an earlier step in this batch leaves a file there (true) or
            // empties it (false); this overrides what the disk shows.
            var batch = new Dictionary<string, bool>(comparer);
            var changed = new List<string>();
            foreach (var (current, target, moved, _) in moves)
            {
                // Example: recorded [B→C, A→B] is undone as (B→A), then (C→B). The first step
                // checks B's fingerprint and that A is missing, then marks B empty. So the second
                // step finds B free even though a file still sits there on disk.
                var sitsThere = batch.TryGetValue(current, out var still) ? still : FileFingerprint.Matches(current, moved);
                // A move onto its own path, such as a case-only rename, counts as free.
                var free = comparer.Equals(current, target) ||
                           (batch.TryGetValue(target, out var leavesFile) ? !leavesFile : !File.Exists(target));
                if (!sitsThere || !free) changed.Add(current);
                batch[current] = false;
                batch[target] = true;
            }
            // This throws before any file is moved, so a failed check leaves the disk untouched.
            if (changed.Count > 0) throw new HistoryFilesChangedException(changed);

            var movesDone = new List<(string Current, string Target, FileMove File)>();
            try
            {
                foreach (var (current, target, _, file) in moves)
                {
                    FileAccessRetry.MoveFile(current, target);
                    movesDone.Add((current, target, file));
                }
            }
            catch (Exception e)
            {
                var left = new List<FileLeftBehind>();
                foreach (var (current, target, file) in movesDone.AsEnumerable().Reverse())
                {
                    try
                    {
                        FileAccessRetry.MoveFile(target, current);
                    }
                    catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
                    {
                        left.Add(new FileLeftBehind(current, target));
                        _stuck.Add(file);
                    }
                }
                // The original failure is wrapped when files could not be moved back; otherwise it
                // is rethrown as is.
                if (left.Count > 0) throw new HistoryFilesLeftBehindException(left, e);
                throw;
            }
        });
        // Flipped only after success, so a failed swap keeps the same direction for the next try.
        _moved = !_moved;
    }
}
