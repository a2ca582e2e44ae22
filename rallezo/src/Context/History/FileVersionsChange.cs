/*
 * Swaps the version at each path with a copy kept in the history folder, then puts the page models
 * back. Every live fingerprint is checked first, and if any differs the method throws without
 * touching anything. Versions are then swapped on a worker thread and rolled back in reverse if
 * one fails. Swap exchanges each version's Kept and Live records, so one call undoes and the next
 * redoes. Discard deletes the kept copies.
 */
using rallezo.Services.History;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Context.History;

public sealed class FileVersionsChange(HistoryFolder folder, IEnumerable<FileVersion> versions) : IHistoryChange
{
    // Versions whose swap could not be rolled back after a failure.
    private readonly HashSet<FileVersion> _stuck = [];

    public IReadOnlyList<FileVersion> Versions { get; } = versions.ToList();

    public IReadOnlyCollection<string> Files => Versions.Select(v => v.FullFileName).ToList();

    /// <summary>
    /// Only copies that actually sit in the folder count; a kept path with no fingerprint adds
    /// zero.
    /// </summary>
    public long KeptBytes => Versions.Where(v => v.KeptPath != null).Sum(v => v.Kept?.Length ?? 0);

    public IReadOnlyList<FileLeftBehind> LeftBehind =>
        Versions.Where(v => !_stuck.Contains(v)).Select(Left).ToList();

    /// <summary>
    /// When there is no kept path, Now falls back to the file's own path.
    /// </summary>
    private static FileLeftBehind Left(FileVersion version) =>
        new(version.FullFileName, version.KeptPath ?? version.FullFileName);

    public async Task SwapAsync(HistorySwap swap)
    {
        _stuck.Clear();
        // Fingerprints are read on the thread pool, so the disk work stays off the calling thread.
        var changed = await Task.Run(() => Versions
            .Where(v => !FileFingerprint.Matches(v.FullFileName, v.Live))
            .Select(v => v.FullFileName).ToList());
        if (changed.Count > 0) throw new HistoryFilesChangedException(changed);
        try
        {
            await SwapAllAsync();
        }
        catch
        {
            // Rolled-back versions had their records swapped twice and match their pages again.
            // Stuck ones were swapped once, so their LivePages now describe what sits at the path.
            RestorePages(_stuck);
            throw;
        }
        // After success every record has flipped, so LivePages describes the version now on disk.
        RestorePages(Versions);
    }

    // Puts the page models back to the pages recorded for the version now
    // at each file.
    private static void RestorePages(IEnumerable<FileVersion> versions)
    {
        foreach (var version in versions.Where(v => v.File != null && v.LivePages != null))
            FilePages.Restore(version.File!, version.LivePages!);
    }

    // Swaps every version; on failure swaps back those already done and
    // reports the files that could not be put back.
    private Task SwapAllAsync() => Task.Run(() =>
    {
        var moved = new List<FileVersion>();
        try
        {
            foreach (var version in Versions)
            {
                Swap(version);
                moved.Add(version);
            }
        }
        catch (Exception cause)
        {
            var left = new List<FileLeftBehind>();
            // The one that could not be pushed aside is still named as it
            // was set down.
            if (cause is FileSetAsideException setAside)
                left.Add(new FileLeftBehind(setAside.FullFileName, setAside.SetAsideAt));
            // Swap is its own inverse, so calling it again restores each version, starting from
            // the last one done.
            foreach (var version in moved.AsEnumerable().Reverse())
            {
                try
                {
                    Swap(version);
                }
                catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
                {
                    left.Add(Left(version));
                    _stuck.Add(version);
                }
            }
            if (left.Count > 0) throw new HistoryFilesLeftBehindException(left, cause);
            throw;
        }
    });

    // Exchanges the kept version with the file at FullFileName, or only puts
    // it back or takes the file away when just one of them exists, then
    // restores the kept timestamp and swaps the records.
    private void Swap(FileVersion version)
    {
        var fullFileName = version.FullFileName;
        string? set_aside = null;
        // There are three cases: both exist and are exchanged, only the kept copy exists and is
        // put back, or only the live file exists and is taken away. Put back leaves set_aside
        // null, so the next swap takes that file away again.
        if (version.KeptPath != null && version.Live != null)
            set_aside = folder.Swap(version.KeptPath, fullFileName);
        else if (version.KeptPath != null)
            HistoryFolder.PutBack(version.KeptPath, fullFileName);
        else if (version.Live != null)
            set_aside = folder.TakeAway(fullFileName);
        // A timestamp that cannot be set is ignored, because the content is already in place.
        if (version.Kept != null)
        {
            try
            {
                File.SetLastWriteTimeUtc(fullFileName, version.Kept.LastWriteTimeUtc);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        // The records are exchanged after the disk work, so the next Swap sees the opposite
        // situation.
        version.KeptPath = set_aside;
        (version.Kept, version.Live) = (version.Live, version.Kept);
        (version.KeptPages, version.LivePages) = (version.LivePages, version.KeptPages);
    }

    /// <summary>
    /// Deletes only the kept copies; the version records keep their paths.
    /// </summary>
    public void Discard()
    {
        foreach (var version in Versions.Where(v => v.KeptPath != null))
            HistoryFolder.Delete(version.KeptPath!);
    }
}
