namespace rallezo.Services.Helpers;

/// <summary>
/// A file that refuses to be written because it is read only - asking again will not help.
/// </summary>
public class ReadOnlyFileException : UnauthorizedAccessException
{
    /// <summary>
    /// Wraps the denied access to a read-only file
    /// </summary>
    public ReadOnlyFileException(string fullFileName, UnauthorizedAccessException innerException)
        : base(innerException.Message, innerException) =>
        (FullFileName, HResult) = (fullFileName, innerException.HResult);

    /// <summary>
    /// For a derived exception that brings its own message
    /// </summary>
    protected ReadOnlyFileException(string fullFileName, string message) : base(message) =>
        FullFileName = fullFileName;


    /// <summary>The file that refused the write</summary>
    public string FullFileName { get; }
}
