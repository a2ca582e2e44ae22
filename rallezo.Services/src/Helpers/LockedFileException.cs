/*
 * Reports a file refused because it or its folder carries the immutable flag LockedFiles checks;
 * as a ReadOnlyFileException it is never retried by FileAccessRetry.
 */
namespace rallezo.Services.Helpers;

/// <summary>
/// A file the user locked, or one in a locked folder - refused every time, like a read-only file
/// </summary>
public sealed class LockedFileException : ReadOnlyFileException
{
    public LockedFileException(string fullFileName, bool folderLocked) : base(
        fullFileName,
        folderLocked ? $"The folder {Path.GetDirectoryName(fullFileName)} is locked." : $"{fullFileName} is locked.")
        => FolderLocked = folderLocked;

    /// <summary>The lock is on the file's folder rather than the file</summary>
    public bool FolderLocked { get; }
}
