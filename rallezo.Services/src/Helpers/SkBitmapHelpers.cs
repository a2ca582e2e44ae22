/*
 * Turns image streams into SkiaSharp bitmaps. TIFF is decoded through LibTiff.NET into a pinned
 * int raster that the bitmap uses directly, and any other format goes through Skia's own decoder.
 * OpenTiff is the core: it reads the image size, rejects empty or oversized images, reads the
 * pixels top-left oriented and swaps channels to the platform order. GetBitmapStreamFromTiffStream
 * re-encodes such a bitmap so it can be passed on as an ordinary image stream. Unreadable or
 * unsuitable TIFF data yields null.
 */
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using SkiaSharp;

namespace rallezo.Services.Helpers;

/// <summary>
/// Helper methods to help create Sk (SkiaSharp) bitmaps
/// </summary>
public static class SkBitmapHelpers
{
    /// <summary>
    /// The largest TIFF image, in pixels, that is opened - a larger one is not decoded at all.
    /// </summary>
    public const long MaxTiffPixels = 536_870_911; // 2^29 - 1

    /// <summary>
    /// Creates a bitmap from a TIFF image.
    /// </summary>
    /// <param name="tiffStream">A TIFF image formatted stream</param>
    /// <returns>Created bitmap, or null when the image cannot be read</returns>
    public static SKBitmap? OpenTiff(Stream tiffStream)
    {
        // ClientOpen reads through the plain TiffStream callbacks from tiffStream and gives null
        // when the data is not TIFF; the using disposes the Tiff on every return.
        using var tiff = Tiff.ClientOpen("in-memory", "r", tiffStream, new TiffStream());
        {
            if (tiff is null)
            {
                return null; // not a real tiff
            }

            var imageWidthField = tiff.GetField(TiffTag.IMAGEWIDTH);
            var imageHeightField = tiff.GetField(TiffTag.IMAGELENGTH);

            if (imageWidthField is null || imageHeightField is null)
            {
                return null; // unknown dimensions
            }

            // Only the first value of each tag is used, and the checks below run before any
            // allocation.
            var imageWidth = imageWidthField[0].ToInt();
            var imageHeight = imageHeightField[0].ToInt();

            // An image without pixels, or too large to allocate, is not decoded.
            if (imageWidth <= 0 || imageHeight <= 0 || (long)imageWidth * imageHeight > MaxTiffPixels)
            {
                return null;
            }

            var bitmap = new SKBitmap();
            var info = new SKImageInfo(imageWidth, imageHeight);
            // The long product was already checked against MaxTiffPixels, so this int product
            // cannot overflow; at 4 bytes per pixel the raster is at most 2,147,483,644 bytes.
            var raster = new int[imageWidth * imageHeight];

            // The bitmap uses the pinned raster as its pixels and frees the pin when it is released.
            var rasterHandle = GCHandle.Alloc(raster, GCHandleType.Pinned);
            // The row bytes come from info, width times 4, matching the raster's one int per pixel
            // laid out row after row.
            bitmap.InstallPixels(info, rasterHandle.AddrOfPinnedObject(), info.RowBytes,
                (_, _) => rasterHandle.Free(), null);

            if (!tiff.ReadRGBAImageOriented(imageWidth, imageHeight, raster,
                    Orientation.TOPLEFT))
            {
                // Disposing the bitmap runs the release delegate, so a failed read leaves nothing
                // pinned.
                bitmap.Dispose();
                return null;
            }

            // info takes the platform color type; when that is BGRA, red and blue are swapped in
            // place across every pixel of the RGBA raster.
            if (SKImageInfo.PlatformColorType == SKColorType.Bgra8888)
            {
                SKSwizzle.SwapRedBlue(rasterHandle.AddrOfPinnedObject(),
                    raster.Length);
            }

            // The caller owns the bitmap, and disposing it frees the pin.
            return bitmap;
        }
    }

    /// <summary>
    /// Creates a bitmap from a TIFF or a non-TIFF image
    /// </summary>
    public static SKBitmap? GetBitmapFromStream(Stream stream, bool isTiff)
    {
        if (isTiff)
        {
            return OpenTiff(stream);
        }

        // SKData.Create copies the stream's contents, and SKBitmap.Decode returns null for data it
        // cannot decode, so both branches end in null on failure.
        using var data = SKData.Create(stream);
        return SKBitmap.Decode(data);
    }

    /// <summary>
    /// Converts a TIFF image stream to a non-TIFF format stream.
    /// </summary>
    public static Stream? GetBitmapStreamFromTiffStream(Stream stream)
    {
        // The bitmap is disposed only at the end of the method, after encoding, because
        // SKImage.FromPixels wraps its pixels instead of copying them.
        using var bitmap = OpenTiff(stream);

        if (bitmap is null)
        {
            return null;
        }

        using var pixmap = bitmap.PeekPixels();
        using var image = SKImage.FromPixels(pixmap);
        // Encode with no arguments produces PNG; AsStream(true) gives the data to the returned
        // stream, which the caller must dispose.
        var data = image.Encode();

        return data.AsStream(true);
    }
}
