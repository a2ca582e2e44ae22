/*
 * Stands in for PdfKit's PdfDocument and PdfPrintScalingMode, for printing a PDF file as it is.
 */
using AppKit;
using Foundation;

namespace PdfKit;

public enum PdfPrintScalingMode : long
{
    None = 0,
}

public class PdfDocument : NSObject
{
    private readonly string _path;

    /// <summary>
    /// Throws, as the binding does when PdfKit cannot open the file, unless the file is a PDF.
    /// </summary>
    public PdfDocument(NSUrl url)
    {
        _path = url.Path;

        byte[] header = new byte[5];
        using (var stream = File.OpenRead(_path))
        {
            stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
        }

        if (!header.AsSpan().SequenceEqual("%PDF-"u8))
        {
            throw new ArgumentException("Could not open the PDF document: " + _path, nameof(url));
        }
    }

    /// <summary>
    /// The page's own size is printed (scaling None) without rotation, so the file goes to the
    /// printer unchanged.
    /// </summary>
    public NSPrintOperation? GetPrintOperation(NSPrintInfo printInfo, PdfPrintScalingMode scaleMode, bool autoRotate) =>
        new(printInfo, _path);
}
