/*
 * Asks macOS through libc getattrlist for a path's file flags and treats either immutable flag as
 * a lock. IsLocked reads one path. ThrowIfLocked checks the file, then its folder, and throws a
 * LockedFileException that says which one was locked. On any other system both return without a
 * system call.
 */
using System.Runtime.InteropServices;

namespace rallezo.Services.Helpers;

/// <summary>
/// Finds a file or a folder the user locked, before an access to it is refused.
/// </summary>
/// <remarks>
/// Relevant <b>only on a Mac</b>, where a locked file carries the immutable flag; everywhere else
/// nothing is locked.
/// </remarks>
public static class LockedFiles
{
    /// <summary>The immutable flags - set by the user or by the system</summary>
    private const uint UserImmutable = 0x00000002, SystemImmutable = 0x00020000;

    /// <summary>
    /// The number of attribute groups in the request
    /// </summary>
    private const ushort AttributeGroups = 5;

    private const uint CommonFlags = 0x00040000; // the file flags

    /// <summary>
    /// The path is marshalled as UTF-8 despite the Ansi CharSet; SetLastError keeps errno, though
    /// IsLocked looks only at the return value.
    /// </summary>
    [DllImport("libc", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern int getattrlist(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        ref AttributeList attributes,
        ref FlagsAnswer answer,
        nuint answerSize,
        uint options);

    /// <summary>
    /// The attributes asked of <c>getattrlist</c>
    /// </summary>
    private struct AttributeList
    {
        /// <summary>
        /// Field order and sizes must stay as they are, because the struct is passed by reference
        /// as the request in the layout getattrlist reads.
        /// </summary>
        public ushort BitmapCount, Reserved;
        public uint CommonAttributes, VolumeAttributes, DirectoryAttributes, FileAttributes, ForkAttributes;
    }

    /// <summary>
    /// The answer <c>getattrlist</c> writes: its length and the file flags
    /// </summary>
    private struct FlagsAnswer
    {
        public uint Length, Flags;
    }

    public static bool IsLocked(string path)
    {
        if (!OperatingSystem.IsMacOS() || string.IsNullOrEmpty(path))
        {
            return false;
        }

        // Asking only for the common flags means the answer holds a length followed by the flags,
        // the shape FlagsAnswer declares.
        var request = new AttributeList { BitmapCount = AttributeGroups, CommonAttributes = CommonFlags };

        var answer = default(FlagsAnswer);

        // A failed call, for example on a missing path, counts as not locked, so the later access
        // reports its own error.
        return getattrlist(path, ref request, ref answer, (nuint)Marshal.SizeOf(answer), 0) == 0
               && (answer.Flags & (UserImmutable | SystemImmutable)) != 0;
    }

    /// <summary>
    /// Throws a <see cref="LockedFileException"/> when the file or its folder is locked.
    /// </summary>
    public static void ThrowIfLocked(string path)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return;
        }

        if (IsLocked(path))
        {
            throw new LockedFileException(path, false);
        }

        var folder = Path.GetDirectoryName(path);
        // A bare name such as "a.pdf" has an empty folder part and skips the folder check.
        if (!string.IsNullOrEmpty(folder) && IsLocked(folder))
        {
            throw new LockedFileException(path, true);
        }
    }
}
