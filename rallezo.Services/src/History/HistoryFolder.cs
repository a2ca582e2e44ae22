using rallezo.Services.Helpers;

namespace rallezo.Services.History;

/// <summary>
/// The folder where earlier versions of files are kept so history steps can be undone, and where
/// a file is set aside while its versions are swapped. Disposing it deletes what it still holds,
/// except the files kept for the user.
/// </summary>
public sealed class HistoryFolder(string? path) : IDisposable
{
    private readonly object _gate = new();
    private readonly HashSet<string> _keptForUser = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The given folder, or by default a folder of this run's own in the system's temporary folder.
    /// </summary>
    public string Path { get; } = System.IO.Path.GetFullPath(path ?? System.IO.Path.Combine(
        System.IO.Path.GetTempPath(), "rallezo", "History", Guid.NewGuid().ToString("N")));

    /// <summary>
    /// A new, unused file name directly in the folder, which is created if it is missing.
    /// </summary>
    public string NewPath()
    {
        Directory.CreateDirectory(Path);
        return System.IO.Path.Combine(Path, Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Puts the kept version in place of the file and sets the file aside in the folder; returns
    /// where it was set aside. When the kept version cannot be put in place, the file is moved back;
    /// if that fails too, <see cref="FileSetAsideException"/> says where it is.
    /// </summary>
    public string Swap(string keptPath, string fullFileName)
    {
        var setAside = TakeAway(fullFileName);
        try
        {
            PutBack(keptPath, fullFileName);
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
        {
            try
            {
                PutBack(setAside, fullFileName);
            }
            catch (Exception putBackFailure) when (putBackFailure is IOException or UnauthorizedAccessException)
            {
                throw new FileSetAsideException(fullFileName, setAside, cause);
            }

            throw;
        }

        return setAside;
    }

    /// <summary>
    /// Moves the file into the folder and returns where it now is.
    /// </summary>
    public string TakeAway(string fullFileName)
    {
        var setAside = NewPath();
        FileAccessRetry.Execute(() => File.Move(fullFileName, setAside));
        return setAside;
    }

    /// <summary>
    /// Moves a kept version back to the file's own path.
    /// </summary>
    public static void PutBack(string keptPath, string fullFileName) =>
        FileAccessRetry.Execute(() => File.Move(keptPath, fullFileName));

    /// <summary>
    /// Deletes a kept version; one that is already gone, or cannot be deleted now, is left.
    /// </summary>
    public static void Delete(string keptPath)
    {
        try
        {
            File.Delete(keptPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A leftover in the history folder is harmless.
        }
    }

    /// <summary>
    /// The file stays when the folder is cleared.
    /// </summary>
    public void KeepForUser(string keptPath)
    {
        lock (_gate)
        {
            _keptForUser.Add(System.IO.Path.GetFullPath(keptPath));
        }
    }

    /// <summary>
    /// Whether both paths lie on one volume, so one can be renamed into the other's place.
    /// </summary>
    public static bool IsSameDrive(string first, string second) =>
        string.Equals(VolumeOf(first), VolumeOf(second),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// The root of the path on Windows; elsewhere the mount point that holds it.
    /// </summary>
    private static string VolumeOf(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        if (OperatingSystem.IsWindows())
        {
            return System.IO.Path.GetPathRoot(full) ?? full;
        }

        return DriveInfo.GetDrives()
            .Select(drive => drive.RootDirectory.FullName)
            .Where(root => full.StartsWith(root.TrimEnd('/') + "/", StringComparison.Ordinal))
            .OrderByDescending(root => root.Length)
            .FirstOrDefault() ?? "/";
    }

    public void Dispose()
    {
        if (!Directory.Exists(Path))
        {
            return;
        }

        string[] kept;
        lock (_gate)
        {
            kept = _keptForUser.ToArray();
        }

        foreach (var file in Directory.GetFiles(Path).Where(file => !kept.Contains(file, StringComparer.OrdinalIgnoreCase)))
        {
            Delete(file);
        }

        try
        {
            if (!Directory.EnumerateFileSystemEntries(Path).Any())
            {
                Directory.Delete(Path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An empty folder left behind is harmless.
        }
    }
}
