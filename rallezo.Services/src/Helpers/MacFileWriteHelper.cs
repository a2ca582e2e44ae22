/*
 * Inspects and sets the owner's permission bits through .NET's UnixFileMode APIs: write on the
 * file, and write and search on its folder. NeedsUnixPermissionFixForEditing answers whether any
 * of these bits is missing, and TryFixUnixBitsForEditing adds them. Both rest on small helpers
 * that report any failure as false instead of throwing. Bits are only ORed in, so no existing
 * permission is ever removed.
 */
using System.Runtime.Versioning;

namespace rallezo.Services.Helpers;

/// <summary>
/// Checks and repairs the Unix permission bits a file and its folder need on macOS so that the
/// file can be saved.
/// </summary>
[SupportedOSPlatform("macos")]
public static class MacFileWriteHelper
{
    /// <summary>
    /// Is the owner's write bit missing on the file, or the owner's write or search bit on its folder?
    /// </summary>
    public static bool NeedsUnixPermissionFixForEditing(string filePath)
    {
        // A blank path, a bare name with no folder part such as "a.pdf", or a file not yet created
        // all report that nothing needs fixing.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        var folder = Path.GetDirectoryName(filePath);
        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        if (!File.Exists(filePath))
        {
            return false; // a file not there yet needs nothing
        }

        // A mode that cannot be read counts as a missing bit, so an unreadable file or folder is
        // reported as needing a fix.
        return !HasOwnerWriteBitOnFile(filePath) || !HasOwnerWriteAndSearchBitsOnDirectory(folder);
    }

    /// <summary>
    /// Sets the owner's write bit on the file and the owner's write and search bits on its folder
    /// </summary>
    /// <returns>True when both are set afterwards</returns>
    public static bool TryFixUnixBitsForEditing(string filePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return false;
            }

            var folder = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(folder))
            {
                return false;
            }

            // Both are attempted before the results are combined, so the folder is fixed even when
            // the file could not be.
            var fileFixed = EnsureOwnerWriteBitOnFile(filePath);
            var folderFixed = EnsureOwnerWriteAndSearchBitsOnDirectory(folder);
            return fileFixed && folderFixed;
        }

        catch
        {
            return false;
        }
    }

    private static bool EnsureOwnerWriteBitOnFile(string filePath)
    {
        try
        {
            if (HasOwnerWriteBitOnFile(filePath))
            {
                return true;
            }

            // ORing keeps every other bit; for example, a file at 0444 becomes 0644.
            var fileMode = File.GetUnixFileMode(filePath);
            File.SetUnixFileMode(filePath, fileMode | UnixFileMode.UserWrite);

            // Reading the mode back confirms the bit is really set instead of trusting the call.
            return HasOwnerWriteBitOnFile(filePath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Gives the owner write and search (execute) permission on a folder
    /// </summary>
    private static bool EnsureOwnerWriteAndSearchBitsOnDirectory(string directoryPath)
    {
        try
        {
            if (HasOwnerWriteAndSearchBitsOnDirectory(directoryPath))
            {
                return true;
            }

            var folder = new DirectoryInfo(directoryPath);
            var mode = folder.UnixFileMode;
            var want = UnixFileMode.UserExecute | UnixFileMode.UserWrite;

            // For example, a folder at 0555 becomes 0755, and one at 0444 becomes 0744.
            folder.UnixFileMode = (mode | want);

            return HasOwnerWriteAndSearchBitsOnDirectory(directoryPath);
        }
        catch
        {
            return false;
        }
    }

    private static bool HasOwnerWriteBitOnFile(string filePath)
    {
        try
        {
            var mode = File.GetUnixFileMode(filePath);
            return (mode & UnixFileMode.UserWrite) != 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool HasOwnerWriteAndSearchBitsOnDirectory(string directoryPath)
    {
        try
        {
            var mode = new DirectoryInfo(directoryPath).UnixFileMode;
            var needed = UnixFileMode.UserExecute | UnixFileMode.UserWrite;
            // Both bits are needed: a folder at 0600 has write but no search bit, so this returns
            // false.
            return (mode & needed) == needed;
        }
        catch
        {
            return false;
        }
    }
}
