/*
 * Turns the PDF engine's two bitmap failures into errors naming the file and the page. Rendering
 * runs the supplied drawing function and maps a too-large bitmap to "PrintPageTooLarge" and a
 * bitmap that could not be made to "PrintPageNotEnoughMemory".
 */
using System.Globalization;
using PdfiumLight;
using SkiaSharp;

namespace rallezo.Services.Exceptions;

/// <summary>
///     The page of a printing could not be drawn, being too large to be drawn, or for lack of memory,
///     named after the page that cost it, with the inner error behind it.
/// </summary>
public class PrintPageNotMadeServiceException : ServiceException
{
    /// <inheritdoc cref="ServiceException(System.Exception?,string,string[])" />
    public PrintPageNotMadeServiceException(Exception innerException, string errorKey, string fileName, int pageNumber)
        : base(innerException, errorKey, fileName, pageNumber.ToString(CultureInfo.InvariantCulture))
    {
    }

    /// <summary>
    ///     Draws a page, turning the PDF engine's failures to make the bitmap into an error naming the
    ///     file and the page.
    /// </summary>
    public static SKBitmap Rendering(string fileName, int pageNumber, Func<SKBitmap> render)
    {
        try
        {
            // Any other exception passes through unchanged.
            return render();
        }
        catch (BitmapTooLargeException e)
        {
            // The page number reaches the error text in invariant-culture form, so page 12 is
            // always "12".
            throw new PrintPageNotMadeServiceException(e, "PrintPageTooLarge", fileName, pageNumber);
        }
        catch (BitmapNotMadeException e)
        {
            throw new PrintPageNotMadeServiceException(e, "PrintPageNotEnoughMemory", fileName, pageNumber);
        }
    }
}
