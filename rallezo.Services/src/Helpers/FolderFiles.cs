/*
 * Lists a folder's files, not its subfolders, as full paths sorted case-insensitively by file name
 * alone.
 */
using System.IO;

namespace rallezo.Services.Helpers;

/// <summary>
/// A folder's own files in a stable order
/// </summary>
/// <remarks>
/// <see cref="Directory.GetFiles(string, string, SearchOption)"/> returns its files in no
/// guaranteed order, so they are sorted by file name, ordinal and ignoring case, to make the
/// result the same on every system.
/// </remarks>
public static class FolderFiles
{
    /// <summary>
    /// Sorting by name rather than by full path gives the same order here, since every path shares
    /// one folder.
    /// </summary>
    public static List<string> InNameOrder(string folder) => Directory
        .GetFiles(folder, "*", SearchOption.TopDirectoryOnly)
        .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
        .ToList();

}
