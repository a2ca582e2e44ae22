/*
 * Sorts PdfSharp read failures into password problems and damaged documents by exception type,
 * message text and where the exception was thrown. Damage is judged by excluding environment
 * failures, requiring a PdfSharp frame on the stack trace and excluding password and encryption
 * messages.
 */
using System.Diagnostics;
using PdfSharp.Pdf.IO;

namespace rallezo.Services.Helpers;

/// <summary>
/// Interprets the errors PdfSharp throws when it reads a document
/// </summary>
public static class PdfSharpErrors
{
    /// <summary>
    /// Is the failure a wrong or missing password on a protected document?
    /// </summary>
    public static bool IsPasswordError(Exception ex) =>
        ex is PdfReaderException && ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Is the failure a damaged document?
    /// </summary>
    /// <remarks>
    /// Damaged means an end of stream, or any error that is not caused by the environment (file
    /// access, memory, an unsupported feature), thrown from PdfSharp's own code - and not a
    /// password or encryption problem.
    /// </remarks>
    public static bool IsDamaged(Exception ex)
    {
        // EndOfStreamException is an IOException, so it is named first to count as damage despite
        // the IOException exclusion.
        var damagedType = ex is EndOfStreamException
            || ex is not (IOException or
                UnauthorizedAccessException or
                OutOfMemoryException or
                NotImplementedException or
                NotSupportedException);

        // The trace covers the frames the exception passed through, so an exception thrown only in
        // application code has no PdfSharp frame and is not damage.
        return damagedType
               && new StackTrace(ex).GetFrames().Any(frame =>
                   frame.GetMethod()?.DeclaringType?.Namespace?.StartsWith("PdfSharp", StringComparison.Ordinal) ?? false)
               && !IsPasswordError(ex)
               && !ex.Message.Contains("encrypt", StringComparison.OrdinalIgnoreCase);
    }
}
