// Stands in for the PdfiumLight library (not served by any registry): its flags, enums, page box and errors, with
// the values its callers use.
namespace PdfiumLight;

/// <summary>How a page is rendered; the values are pdfium's render flags, but for CorrectFromDpi.</summary>
[Flags]
public enum PdfRenderFlags
{
    Annotations = 0x01,
    LcdText = 0x02,
    Printing = 0x800,
    /// <summary>Sizes the bitmap from the page's size in points at the DPI asked for; never passed to pdfium.</summary>
    CorrectFromDpi = 0x1000000
}

/// <summary>How <see cref="PdfPage.FlattenPage"/> merges annotations into the page: pdfium's FLAT_ values.</summary>
public enum FlatFlags
{
    Normal = 0
}

/// <summary>The rotation a render is made with, in quarter turns.</summary>
public enum PdfRotation
{
    Rotate0 = 0
}

/// <summary>The coding of the largest image on a page.</summary>
public enum ImageEncoding
{
    /// <summary>The page holds no image.</summary>
    None,
    /// <summary>CCITT fax coding (CCITTFaxDecode).</summary>
    Fax,
    /// <summary>Any other coding.</summary>
    Other
}

/// <summary>Why pdfium could not open or read a document: its FPDF_ERR_ codes.</summary>
public enum PdfError
{
    Success = 0,
    Unknown = 1,
    CannotOpenFile = 2,
    InvalidFormat = 3,
    PasswordProtected = 4,
    UnsupportedSecurityScheme = 5,
    PageNotFound = 6
}

public class PdfException : Exception
{
    public PdfError Error { get; }

    public PdfException(PdfError error) : base($"PDF error: {error}") => Error = error;
}

/// <summary>A page box in PDF points, y running up.</summary>
public readonly record struct PdfRectangle(float Left, float Top, float Right, float Bottom);

/// <summary>The bitmap asked of a render is larger than one bitmap can hold.</summary>
public class BitmapTooLargeException(int width, int height)
    : Exception($"A bitmap of {width} x {height} pixels is too large to render.");

/// <summary>The memory for a render's bitmap could not be had.</summary>
public class BitmapNotMadeException(int width, int height)
    : Exception($"A bitmap of {width} x {height} pixels could not be made.");
