/*
 * Classifies failed file accesses by exception type and, for an IOException, by its HResult. On
 * Windows the HResult is compared with Windows HRESULTs, on a Mac with small error numbers. IsHeld
 * and IsNetworkDropout feed FileAccessRetry's choice to try again. IsFromOutside covers a wider
 * set, and LevelFor logs those failures as warnings and all others as errors. On Linux no
 * IOException is held, a dropout or from outside, so only the exception type counts there.
 */
using Microsoft.Extensions.Logging;

namespace rallezo.Services.Helpers;

/// <summary>
/// Reads a failing file access - tells the failures caused from outside the application (a held
/// file, a denied access, a network dropout) apart from the ones the application caused itself.
/// </summary>
public static class FileProblems
{
    /// <summary>Windows' own numbers for a sharing or lock violation (ERROR_*_VIOLATION, 0x20/0x21)</summary>
    private const int ErrorSharingViolation = 32, ErrorLockViolation = 33;

    /// <summary>
    /// Windows errors as HRESULTs of a failed file access
    /// </summary>
    private const int WindowsError = unchecked((int)0x80070000),
        SharingViolation = unchecked((int)0x80070020), // 0x20
        LockViolation = unchecked((int)0x80070021), // 0x21
        UserMappedFile = unchecked((int)0x800704C8), // 0x4C8 — mapped by another program
        DeletePending = unchecked((int)0x8007012F); // 0x12F — a delete is still pending

    /// <summary>
    /// Windows network errors of a failed file access
    /// </summary>
    private const int BadNetPath = unchecked((int)0x80070035), // ERROR_BAD_NETPATH — share/path name no longer found
        DeviceNotThere = unchecked((int)0x80070037), // ERROR_DEV_NOT_EXIST — a device left the network
        UnexpectedNetworkError = unchecked((int)0x8007003B), // ERROR_UNEXP_NET_ERR
        NetworkNameDeleted = unchecked((int)0x80070040), // ERROR_NETNAME_DELETED — the remote closed the connection
        SemaphoreTimeout = unchecked((int)0x80070079); // ERROR_SEM_TIMEOUT

    /// <summary>
    /// Temporary network dropouts on Windows (share, path or device gone)
    /// </summary>
    private static readonly HashSet<int> NetworkDropoutOnWindows =
    [
        BadNetPath,
        DeviceNotThere,
        UnexpectedNetworkError,
        NetworkNameDeleted
    ];

    /// <summary>
    /// On Windows, the file errors caused from outside: a sharing or lock violation, a file mapped
    /// by another program, a pending delete, the semaphore timeout — and <see cref="NetworkDropoutOnWindows"/>
    /// </summary>
    private static readonly HashSet<int> FromOutsideOnWindows = [SharingViolation, LockViolation, UserMappedFile,
        DeletePending, SemaphoreTimeout, .. NetworkDropoutOnWindows];

    /// <summary>
    /// On a Mac: <c>EWOULDBLOCK</c> (35) and <c>ETIMEDOUT</c> (60)
    /// </summary>
    private const int MacWouldBlock = 35, MacTimedOut = 60;

    /// <summary>
    /// Temporary network dropouts on a Mac (network down, unreachable, host down and the like) -
    /// the Mac's counterpart of <see cref="NetworkDropoutOnWindows"/>
    /// </summary>
    private static readonly HashSet<int> NetworkDropoutOnMac = [50, 51, 64, 65, 70];

    /// <summary>
    /// Did the failure come from outside our own application - a denied access, a missing file,
    /// folder or drive, a held file or a network dropout?
    /// </summary>
    public static bool IsFromOutside(Exception exception) => exception switch
    {
        UnauthorizedAccessException => true,
        FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException => true,
        IOException io when OperatingSystem.IsWindows() => FromOutsideOnWindows.Contains(io.HResult),
        IOException io when OperatingSystem.IsMacOS() =>
            io.HResult is MacWouldBlock or MacTimedOut || NetworkDropoutOnMac.Contains(io.HResult),
        _ => false
    };

    /// <summary>
    /// Is the failure a temporary network dropout?
    /// </summary>
    public static bool IsNetworkDropout(IOException exception) =>
        OperatingSystem.IsWindows()
            ? NetworkDropoutOnWindows.Contains(exception.HResult)
            : OperatingSystem.IsMacOS() && NetworkDropoutOnMac.Contains(exception.HResult);


    /// <summary>
    /// Is the file held by another program, so that it may be released in a moment?
    /// </summary>
    /// <remarks>
    /// <b>Windows:</b> a sharing or lock violation, a file mapped by another program or a pending
    /// delete.  <b>macOS:</b> <c>EWOULDBLOCK</c>.
    /// </remarks>
    public static bool IsHeld(IOException exception)
    {
        // The platform is checked at run time, so the same HResult means nothing on Linux, where
        // this always returns false.
        if (OperatingSystem.IsWindows())
        {
            // Only the four holding errors count here. The semaphore timeout and the network
            // errors that IsFromOutside also accepts are left out, so FileAccessRetry retries a
            // network dropout only through IsNetworkDropout and never retries a semaphore timeout.
            // For example, a sharing violation returns true here and is logged as a warning by
            // LevelFor.
            return exception.HResult switch
            {
                SharingViolation or LockViolation or UserMappedFile or DeletePending => true,
                _ => false
            };
        }

        // On a Mac only EWOULDBLOCK counts as held; ETIMEDOUT is from outside but is neither held
        // nor a dropout, so it is logged as a warning yet not retried.
        return OperatingSystem.IsMacOS() && exception.HResult == MacWouldBlock;
    }

    /// <summary>
    /// The log level for a failed file access: a failure from outside is a warning, any other an error.
    /// </summary>
    public static LogLevel LevelFor(Exception exception) => ((IsFromOutside(exception) ? LogLevel.Warning : LogLevel.Error));
}
