/*
 * Opens a PDF through a retrying read. It returns the stream together with the document so the
 * caller can dispose both.
 */
using rallezo.Services.Helpers;
using PdfiumLight;

namespace rallezo.Services.Printing;

/// <summary>
/// Opens a printed PDF file.
/// </summary>
public static class PrintedFile
{
    /// <summary>
    /// Opens the file and its document together. The stream is handed back
    /// so the caller can dispose it along with the document.
    /// </summary>
    public static (FileStream Stream, PdfDocument Document) Open(string fullFileName, string? password)
    {
        FileStream stream = FileAccessRetry.OpenRead(fullFileName);
        try
        {
            return (stream, new PdfDocument(stream, password));
        }
        catch
        {
            // If building the document throws, the stream is closed so the file handle is not left
            // open. The bare throw keeps the original exception.
            stream.Dispose();
            throw;
        }
    }
}
