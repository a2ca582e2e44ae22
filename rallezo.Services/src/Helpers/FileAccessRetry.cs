/*
 * Wraps file reads, writes, replaces, moves, deletes and copies in a Polly retry pipeline that
 * repeats only the failures IsWorthTryingAgain judges passing, such as a held file or a network
 * dropout. Write paths first check the lock flag through LockedFiles. They also turn a denied
 * access on a read-only file into ReadOnlyFileException, which the pipeline never retries.
 * Replacing goes through a temporary file in the target's folder: WriteTempFile fills it,
 * ReplaceFile swaps it in and then tries to remove whatever is left. Around each replace, move or
 * delete, the current FileVersions keeper is asked where to keep the old content and told whether
 * the change went through.
 */
using rallezo.Services.History;
using Polly;
using Polly.Retry;

namespace rallezo.Services.Helpers;

/// <summary>
/// Runs a file access and, when the failure may pass in a moment, runs it again.
/// </summary>
/// <remarks>
/// <para>
/// Another program may still hold a file for a short while after we ask for it - syncing it,
/// saving it, scanning it - so a held file is retried briefly.
/// </para>
/// <para>
/// A file that is read only or locked refuses every time, so asking again is pointless and it is
/// given up at once.  <see cref="IsWorthTryingAgain"/> knows the difference.
/// </para>
/// </remarks>
public static class FileAccessRetry
{
    /// <summary>
    /// Waits this long before the first retry, and doubles it before each further one
    /// </summary>
    private static readonly TimeSpan FirstDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Built from FirstDelay, which must stay declared above this field: static initializers run in
    /// textual order, and a FirstDelay declared later would still be zero here, giving retries with
    /// no wait.
    /// </summary>
    private static readonly ResiliencePipeline Default = Create(FirstDelay);

    /// <summary>
    /// Retries after the first attempt before the error is thrown
    /// </summary>
    private const int MaxRetryAttempts = 5;

    public static void Execute(Action write) => Default.Execute(write);

    public static T Execute<T>(Func<T> write) => Default.Execute(write);

    /// <summary>
    /// Opens a file for reading, waiting out only a moment another application still holds it
    /// </summary>
    public static FileStream OpenRead(string path) => Execute(() =>
        File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read));

    /// <summary>
    /// With the default delay the waits are 100, 200, 400, 800 and 1600 ms. A file still held after
    /// six attempts and about 3.1 seconds of waiting therefore fails for good, and without jitter
    /// the timing is the same on every run.
    /// </summary>
    public static ResiliencePipeline Create(TimeSpan firstDelay) => new ResiliencePipelineBuilder()
        .AddRetry(new RetryStrategyOptions
        {
            ShouldHandle = new PredicateBuilder().Handle<Exception>(IsWorthTryingAgain),
            MaxRetryAttempts = MaxRetryAttempts,
            Delay = firstDelay,
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = false
        })
        .Build();

    /// <summary>
    /// Could asking again ever help - or does the file say NO for good?
    /// </summary>
    /// <remarks>
    /// A file set aside, and a file that is read only or locked, refuse every time and unwind at
    /// once.  A denied access on Windows, a held file and a network dropout may pass in a moment
    /// and are retried.
    /// </remarks>
    public static bool IsWorthTryingAgain(Exception exception) => exception switch
    {
        FileSetAsideException
        or ReadOnlyFileException => false,
        UnauthorizedAccessException when OperatingSystem.IsWindows() => true,
        IOException io => FileProblems.IsHeld(io) || FileProblems.IsNetworkDropout(io),
        _ => false
    };

    /// <summary>
    /// Opens a file for rewriting - but says «READ ONLY» straight away when that is not what we are
    /// allowed to do: <see cref="ReadOnlyFileException"/>
    /// </summary>
    /// <remarks>
    /// A locked file, or one in a locked folder, is refused up front; a denied access on a file
    /// marked read only becomes a <see cref="ReadOnlyFileException"/>, which is not retried.
    /// </remarks>
    public static FileStream OpenToWrite(string path) => Execute(() =>
        DeniedWhenReadOnly(path, () =>
            File.Open(path, FileMode.Open, FileAccess.Write, FileShare.None)));

    /// <summary>
    /// Runs the access after the lock check and rewrites a denied access as ReadOnlyFileException
    /// when the file has the read-only attribute. That exception derives from
    /// UnauthorizedAccessException, so IsWorthTryingAgain must test it first; otherwise on Windows
    /// it would be retried like any denied access.
    /// </summary>
    private static T DeniedWhenReadOnly<T>(string path, Func<T> access)
    {
        LockedFiles.ThrowIfLocked(path);   // a locked file may still carry no read-only mark at all

        try
        {
            return access();
        }
        catch (UnauthorizedAccessException failure) when (failure is not ReadOnlyFileException && IsReadOnly(path))
        {
            // The filter lets an existing ReadOnlyFileException, such as a LockedFileException,
            // pass as thrown instead of being wrapped twice; the denied access becomes the inner
            // exception and its HResult is kept.
            throw new ReadOnlyFileException(path, failure);
        }
    }

    private static void DeniedWhenReadOnly(string path, Action access) =>
        DeniedWhenReadOnly(path, () =>
        {
            access();
            return true;
        });

    private static bool IsReadOnly(string path)
    {
        try
        {
            // A missing file yields false, so the original UnauthorizedAccessException propagates
            // unwrapped and stays retryable on Windows.
            return File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReadOnly);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;  // a file we cannot even look at will say no again through another route
        }
    }

    /// <summary>
    /// Where a file is rewritten first - into the folder it lives in, so that it ends on the <b>same
    /// disk</b> and can be put in place of the target at once
    /// </summary>
    public static string TempPathFor(string target) =>
        Path.Combine(Path.GetDirectoryName(target) ?? "", $"~$rallezo-{Guid.NewGuid():N}.tmp");

    /// <summary>
    /// Writes a temporary file, cleaning up whatever was left of it if that did not work
    /// </summary>
    public static void WriteTempFile(string temp, Action<Stream> write)
    {
        try
        {
            // Create truncates a leftover of the same name. The using ends inside the try, so the
            // stream is closed before the catch deletes the file; on Windows an open handle would
            // block that delete.
            using var stream = File.Open(temp, FileMode.Create, FileAccess.ReadWrite);
            write(stream);
        }
        catch
        {
            TryDeleteTemp(temp);
            throw;
        }
    }

    /// <summary>
    /// Removes a temporary file, trying once
    /// </summary>
    /// <remarks>
    /// A leftover is harmless, so <see cref="ReplaceFile(string, string)"/> never fails because of it.
    /// </remarks>
    public static void TryDeleteTemp(string temp)
    {
        try
        {
            File.Delete(temp);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A leftover is harmless.
        }
    }

    /// <summary>
    /// Puts a temporary file in place of its target, retrying briefly when something else is holding
    /// the target.
    /// </summary>
    /// <remarks>
    /// A target that is read only or locked is given up at once with a
    /// <see cref="ReadOnlyFileException"/>.  Whatever is left of the temporary file is removed on
    /// the way out.
    /// </remarks>
    public static void ReplaceFile(string temp, string target) => ReplaceFile(Default, temp, target);

    /// <summary>
    /// The same, under a retry policy of our own
    /// </summary>
    /// <remarks>
    /// When a version keeper is wired, the original content is kept before it is replaced, and the
    /// keeper is told afterwards whether the write went through.
    /// </remarks>
    public static void ReplaceFile(ResiliencePipeline pipeline, string temp, string target)
    {
        // Read once, so KeepPathFor, NotWritten and Written all go to the same keeper. The existed
        // and keep locals below are captured by the retried lambda and so carry over from one
        // attempt to the next.
        var keeper = FileVersions.Keeper;
        var existed = false;
        string? keep = null;

        try
        {
            try
            {
                // A held target throws out of Replace and comes back here. For example, sharing
                // violations on the first two tries and success on the third ask KeepPathFor only
                // once and end after 300 ms of waiting.
                pipeline.Execute(() =>
                {
                    // The place for the original is asked for once, on the first attempt that finds the target.
                    if (!existed && File.Exists(target))
                    {
                        existed = true;
                        keep = keeper?.KeepPathFor(target);
                    }

                    // Replace receives a copy of keep, so its reset for a backup on another drive
                    // does not reach this variable, and NotWritten and Written still get the keep
                    // path.
                    DeniedWhenReadOnly(target, () => Replace(temp, target, keep));
                });
            }
            catch
            {
                // keep is non-null only when it came from keeper, which is why keeper! holds; a
                // target that never existed, or a keeper that returned null, leaves nothing to
                // undo.
                if (keep != null)
                {
                    keeper!.NotWritten(target, keep);
                }

                throw;
            }
        }
        finally
        {
            if (File.Exists(temp))
            {
                TryDeleteTemp(temp);   // anything still here is not the target's content anymore
            }
        }

        // The version is recorded once the content is in its place.
        if (keeper != null)
        {
            // Reached only when no exception escaped, so a failed write is never reported as
            // written; for a first save keep is null and existed is false.
            keeper.Written(target, keep, existed);
        }
        else
        {
            FileVersions.OnWrittenOutsideStep(target);
        }
    }

    /// <summary>
    /// Moves a file, retrying briefly when something else is holding it
    /// </summary>
    public static void MoveFile(string from, string to)
    {
        // The lock check runs once before the retries, not inside them, and before the move is
        // recorded, so a locked file leaves no record to forget.
        LockedFiles.ThrowIfLocked(from);
        var protectedFile = AppFileChanges.RecordMovedOrDeleted(from);

        try
        {
            Execute(() => File.Move(from, to));
        }
        catch
        {
            AppFileChanges.Forget(protectedFile);
            throw;
        }

        // Told only after File.Move succeeded; moving onto an existing file throws at once,
        // because Move is called without overwrite and that error is not a held file.
        FileVersions.Keeper?.Moved(from, to);
    }

    /// <summary>
    /// Deletes a file, keeping it as a version first when a version keeper is wired
    /// </summary>
    public static void DeleteFile(string path)
    {
        var protectedFile = AppFileChanges.RecordMovedOrDeleted(path);

        try
        {
            Delete(path);
        }
        catch
        {
            AppFileChanges.Forget(protectedFile);
            throw;
        }
    }

    private static void Delete(string path)
    {
        // A file that is already missing is not an error, so a second delete is quiet and no
        // keeper is asked.
        if (!File.Exists(path))
        {
            return;   // nothing to delete anymore
        }

        LockedFiles.ThrowIfLocked(path);

        var keeper = FileVersions.Keeper;

        string? keep = keeper?.KeepPathFor(path);   // where the file is set aside instead of deleted - or not at all

        // Without a keep path the file is really deleted, with the read-only check; with one it is
        // moved there instead, and if that move fails for good the keeper is told no version was
        // made.
        if (keep == null)
        {
            Execute(() => DeniedWhenReadOnly(path, () => File.Delete(path)));
        }
        else
        {
            try
            {
                Execute(() => File.Move(path, keep));
            }
            catch
            {
                keeper.NotWritten(path, keep);
                throw;
            }
        }
    }

    /// <summary>
    /// Copies a file, retrying briefly when something else is holding the target.
    /// </summary>
    public static void CopyFile(string from, string to)
    {
        // File.Copy without overwrite fails when the target exists; that is no held file, so it is
        // thrown on the first attempt, and the keeper hears of the copy only after it succeeded.
        Execute(() => File.Copy(from, to));

        // The copy starts without an earlier version of its own.
        FileVersions.Keeper?.Written(to, null, false);
    }

    private static void Replace(string temp, string target, string? keep)
    {
        if (!File.Exists(target))
        {
            File.Move(temp, target);  // first save - nothing to keep an original of
            return;
        }

        // A backup on another drive cannot be made by the replace itself, so the original is
        // copied there by hand and the replace gets no backup.
        if (keep != null && !HistoryFolder.IsSameDrive(target, keep))
        {
            // overwrite: true also covers a retry, which finds the copy made on the earlier
            // attempt already at the keep path.
            File.Copy(target, keep, overwrite: true);
            keep = null;
        }

        // A held target does not reach the fallback below: that IOException fails the filter and
        // goes back to the pipeline to be retried. An UnauthorizedAccessException is no
        // IOException and is left to DeniedWhenReadOnly.
        try
        {
            File.Replace(temp, target, keep, ignoreMetadataErrors: true);
        }
        catch (IOException exception) when (!IsHeldByAnother(exception))
        {
            // The replace failed for a reason other than another program holding the target:
            // keep the original by a copy, if it is not kept yet, and move the new content over it.
            if (keep != null && !File.Exists(keep))
            {
                File.Copy(target, keep, overwrite: true);
            }

            File.Move(temp, target, overwrite: true);
        }
    }

    /// <summary>Is the file held by a program other than ours?</summary>
    private static bool IsHeldByAnother(IOException exception) => FileProblems.IsHeld(exception);
}
