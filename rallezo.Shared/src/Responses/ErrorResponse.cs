using System;
using System.IO;

namespace rallezo.Shared.Responses;

/// <summary>
/// Response carrying an error message for any command that failed to process.
/// </summary>
public class ErrorResponse : PDFResponse
{
    /// <inheritdoc />
    public override string ResponseType => "Error";

    /// <inheritdoc />
    public override bool Success => false;

    /// <summary>
    /// Gets the human-readable error message describing what went wrong.
    /// </summary>
    public required string ErrorMessage { get; set; }

    /// <summary>
    /// Gets an optional machine-readable code for the failure (e.g. "FileNotFound"), letting callers branch on the
    /// cause instead of parsing <see cref="ErrorMessage"/>. Null when the failure has no specific code.
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// Gets the path of the PDF that the failed request was working on, when one can be attributed. Null when the
    /// failed request carried no path (i.e. a malformed request).
    /// </summary>
    public string? FilePath { get; set; }

    /// <summary>
    /// Builds the response a worker answers with when processing a request throws, so the caller gets a typed error
    /// rather than a torn pipe. The message carries the exception's message and, when the failure was a missing
    /// source file, the <see cref="ErrorCodes.FileNotFound"/> code.
    /// </summary>
    public static ErrorResponse For(Exception exception, string? filePath) => new()
    {
        ErrorMessage = $"Error processing request: {exception.Message}",
        ErrorCode = IsFileNotFound(exception) ? ErrorCodes.FileNotFound : null,
        FilePath = filePath
    };

    /// <summary>True when the exception is the missing-source-file case: a <see cref="FileNotFoundException"/>
    /// or a <see cref="DirectoryNotFoundException"/>.</summary>
    public static bool IsFileNotFound(Exception exception) => exception is FileNotFoundException or DirectoryNotFoundException;
}
