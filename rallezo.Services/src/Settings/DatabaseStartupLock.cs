/*
 * Uses an exclusively opened lock file beside the database as a cross-process mutex. AcquireAsync
 * retries until the file can be opened with no sharing, and the lock lasts until Dispose closes
 * the stream.
 */
namespace rallezo.Services.Settings;

/// <summary>
/// Serializes first-launch schema creation and startup data seeding across processes. Keep this
/// lock held until startup finishes so a later process cannot observe a half-created database.
/// </summary>
public sealed class DatabaseStartupLock : IDisposable
{
    private readonly FileStream _file;

    private DatabaseStartupLock(FileStream file) => _file = file;

    /// <summary>
    /// The lock file sits beside the database, e.g. "app.db" gives "app.db.lock".
    /// </summary>
    public static string PathFor(string databasePath) => databasePath + ".lock";

    public static async Task<DatabaseStartupLock> AcquireAsync(
        string path,
        Action? waiting = null,
        TimeSpan? retry = null,
        CancellationToken cancellationToken = default)
    {
        var told = false;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open fail while another process holds the handle;
                // OpenOrCreate means the file is created on first use and is never deleted here.
                return new DatabaseStartupLock(new FileStream(
                    path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1));
            }
            catch (IOException exception) when (IsHeldByAnother(exception))
            {
                // The waiting callback fires at most once per call, on the first failed attempt.
                if (!told)
                {
                    told = true;
                    waiting?.Invoke();
                }
                // Waits 250 ms between attempts unless retry is given; cancelling during the wait
                // throws instead of retrying.
                await Task.Delay(retry ?? TimeSpan.FromMilliseconds(250), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Only these platform-specific HResult values count as a held lock; any other IOException
    /// leaves AcquireAsync at once instead of being retried. On Windows only the low 16 bits are
    /// compared.
    /// </summary>
    internal static bool IsHeldByAnother(IOException exception) =>
        exception is not FileNotFoundException and not DirectoryNotFoundException and not PathTooLongException
        && (OperatingSystem.IsWindows()
            ? (exception.HResult & 0xFFFF) is 32 or 33
            : exception.HResult == (OperatingSystem.IsMacOS() ? 35 : 11));

    /// <summary>
    /// Closing the stream releases the lock so a waiting process's next attempt can succeed.
    /// </summary>
    public void Dispose() => _file.Dispose();
}
