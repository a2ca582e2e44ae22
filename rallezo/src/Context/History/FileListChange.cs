/*
 * Keeps the file list from the other side of a change and, on each swap, exchanges it with the
 * live observable list, so the same call serves both undo and redo. Forget drops a model from the
 * kept list, and Adopt appends one that is not already in it.
 */
using System.Collections.ObjectModel;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Context.History;

public sealed class FileListChange : IHistoryChange
{
    private IReadOnlyList<FileModel> _other;

    public FileListChange(IReadOnlyList<FileModel> other) => _other = other;

    public Task SwapAsync(HistorySwap swap)
    {
        var files = swap.Files.Files;
        // The snapshot must be taken before MakeList changes the live list, because it becomes the
        // list that the next swap restores.
        var current = files.ToList();
        MakeList(files, _other);
        _other = current;
        return Task.CompletedTask;
    }

    public void Forget(FileModel file) => _other = _other.Where(f => f != file).ToList();

    public void Adopt(FileModel file)
    {
        if (!_other.Contains(file)) _other = [.. _other, file];
    }

    // Rebuilds an observable list into exactly the given one, keeping the
    // models themselves so that bindings onto them stay valid.
    public static void MakeList(ObservableCollection<FileModel> files, IReadOnlyList<FileModel> list)
    {
        for (var i = 0; i < list.Count; i++)
        {
            // Example: live [A,B,C] and target [C,A]. At i=0, C is found at index 2 and moved to
            // 0, giving [C,A,B]. At i=1, A already matches. The trailing B is then removed.
            if (i >= files.Count || files[i] != list[i])
            {
                var existing = files.IndexOf(list[i]);
                if (existing >= 0) files.Move(existing, i);
                else files.Insert(i, list[i]);
            }
        }
        while (files.Count > list.Count) files.RemoveAt(files.Count - 1);
    }
}
