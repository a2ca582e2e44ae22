namespace rallezo.Shared.Responses;

/// <summary>
/// Well-known values of <see cref="ErrorResponse.ErrorCode"/> - the codes callers branch on, so both ends of the
/// wire name the same thing when they match it.
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// The request named a PDF that is not on disk.
    /// </summary>
    public const string FileNotFound = "FileNotFound";
}
