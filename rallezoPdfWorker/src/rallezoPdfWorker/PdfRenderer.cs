/*
 * Renders PDF pages to PNG and straightens scanned pages. Deskewing renders the page at 600,
 * measures the skew with ImageMagick on a third-size grayscale copy, and rotates the full bitmap
 * about its centre on white. It then crops back to the original size and rebuilds a one-page PDF.
 * Fax-encoded pages go through a 1-bit CCITT Group 4 TIFF and the T2P converter; all others go
 * through a JPEG placed on a new page. BitonalFromBitmap packs the pixels into the bit rows the
 * TIFF writer expects.
 */
using ImageMagick;
using rallezo.Shared.Responses;
using PdfiumLight;
using BitMiracle.LibTiff.Classic;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using Tiff2Pdf;
using SkiaSharp;
using static System.Net.Mime.MediaTypeNames;
using System.Numerics;

namespace rallezoPdfWorker;

public static class PDFRenderer
{
    public static async Task<byte[]> RenderPdfPageAsync(string filePath, int pageIndex, double scale, bool renderAnnotations, string? password = null, IReadOnlyCollection<string>? hiddenObjectTags = null)
    {
        // LCD text is always on; the annotation flag is added only when annotations are requested.
        var renderFlags = PdfRenderFlags.LcdText;

        var flattenFlags = FlatFlags.Normal;

        using var document = new PdfDocument(filePath, password);

        using var page = document.GetPage(pageIndex);

        // The app's objects the caller hides are taken out by their tag before anything is drawn.
        if (hiddenObjectTags != null)
            page.RemoveTaggedObjects(hiddenObjectTags.ToHashSet());

        if (renderAnnotations)
        {
            renderFlags |= PdfRenderFlags.Annotations;

            // Flattening merges annotations into the page content, and the page is then drawn from
            // a handle taken again after flattening.
            page.FlattenPage(flattenFlags);

            using var flattenedPage = document.GetPage(pageIndex);

            // The pixel size is the page size times scale, rounded: a page 612 wide at scale 1.5
            // gives 918.
            int targetWidth = (int)Math.Round(flattenedPage.Width * scale);

            int targetHeight = (int)Math.Round(flattenedPage.Height * scale);

            using var bitmap = flattenedPage.RenderSkia(targetWidth, targetHeight, renderFlags);

            using var image = SKImage.FromBitmap(bitmap);

            using var data = image.Encode(SKEncodedImageFormat.Png, 100);

            return data.ToArray();
        }

        int renderTargetWidth = (int)Math.Round(page.Width * scale);

        int renderTargetHeight = (int)Math.Round(page.Height * scale);

        using var renderBitmap = page.RenderSkia(renderTargetWidth, renderTargetHeight, renderFlags);

        using var renderImage = SKImage.FromBitmap(renderBitmap);

        using var renderData = renderImage.Encode(SKEncodedImageFormat.Png, 100);

        return renderData.ToArray();
    }

    public static async Task<DeskewPageResponse?> DeskewPdfPageAsync(string filePath, int pageIndex, double scale = 5, string? password = null)
    {
        using var document = new PdfDocument(filePath, password);
        using var page = document.GetPage(pageIndex);

        // The encoding of the page's main image decides later whether the result is rebuilt as a
        // Group 4 TIFF or as a JPEG.
        var encoding = page.GetMainImageEncoding();

        // The 600 here matches the 600 default x and y resolution that GetPdfFromTiffStream gives
        // the TIFF-to-PDF conversion.
        using var fullResBitmap = page.RenderSkia(600, PdfRenderFlags.Printing | PdfRenderFlags.CorrectFromDpi);

        double deskewAngle = GetDeskewAngle(fullResBitmap);

        // Only an exact zero angle skips the page; the caller must test Skip, because PdfPageData
        // is then null.
        if (deskewAngle == 0)
        {
            var response = new DeskewPageResponse { PdfPageData = null! };
            response.Skip = true;

            return response;
        }

        using var deskewedBitmapStream = RotateFullResImage(fullResBitmap, deskewAngle, encoding);

        byte[] pdfBytes;

        if(encoding == ImageEncoding.Fax)
        {
            pdfBytes = GetPdfFromTiffStream(deskewedBitmapStream);
        }
        else
        {
            // The new page takes the old page's size, rounded to whole numbers.
            pdfBytes = CreateNewPdfFromImage(deskewedBitmapStream, (int)Math.Round(page.Width), (int)Math.Round(page.Height));
        }

        var deskewPageResponse = new DeskewPageResponse { PdfPageData = pdfBytes };
        deskewPageResponse.Skip = false;
        deskewPageResponse.Angle = deskewAngle;

        return deskewPageResponse;
    }

    /// <summary>
    /// Measures skew on a copy a third of the size in each direction, shrunk by integer division,
    /// so 5100×6600 becomes 1700×2200. The PNG bytes hand it to ImageMagick, which turns it grey
    /// and returns the deskew angle found with a 40% threshold.
    /// </summary>
    private static double GetDeskewAngle(SKBitmap fullResBitmap)
    {
        int analysisWidth = fullResBitmap.Width / 3;
        int analysisHeight = fullResBitmap.Height / 3;

        using var resizedBitmap = fullResBitmap.Resize(new SKImageInfo(analysisWidth, analysisHeight), SKSamplingOptions.Default);
        using var analysisData = resizedBitmap.Encode(SKEncodedImageFormat.Png, 100);
        byte[] analysisBytes = analysisData.ToArray();

        using var magick = new MagickImage(analysisBytes);
        magick.ColorType = ColorType.Grayscale;
        return magick.Deskew(new Percentage(40));
    }

    /// <summary>
    /// Grows the canvas to the rotated bounding box, then crops the centre back to the original
    /// size. For 1000×2000 at 2°, cos≈0.99939 and sin≈0.0349 give 1069×2033 and crop offsets of 34
    /// and 16. Corners rotated out of the frame are lost, and uncovered areas stay white.
    /// </summary>
    private static Stream RotateFullResImage(SKBitmap fullResBitmap, double deskewAngle, ImageEncoding encoding)
    {      
        double angleInRadians = deskewAngle * Math.PI / 180.0;
        float cosA = (float)Math.Abs(Math.Cos(angleInRadians));
        float sinA = (float)Math.Abs(Math.Sin(angleInRadians));

        int origWidth = fullResBitmap.Width;
        int origHeight = fullResBitmap.Height;
        int newCanvasWidth = (int)(origWidth * cosA + origHeight * sinA);
        int newCanvasHeight = (int)(origWidth * sinA + origHeight * cosA);

        var imageInfo = new SKImageInfo(newCanvasWidth, newCanvasHeight);

        using var surface = SKSurface.Create(imageInfo);
        var canvas = surface.Canvas;

        canvas.Clear(SKColors.White);

        // Moving to the canvas centre, rotating, then stepping back half the original size puts
        // the bitmap's centre on the canvas centre.
        canvas.Translate(newCanvasWidth / 2f, newCanvasHeight / 2f);
        canvas.RotateDegrees((float)deskewAngle);
        canvas.Translate(-origWidth / 2f, -origHeight / 2f);
        canvas.DrawBitmap(fullResBitmap, 0, 0);
        canvas.Flush();

        using var rotatedSnapshot = surface.Snapshot();
        int cropX = (newCanvasWidth - origWidth) / 2;
        int cropY = (newCanvasHeight - origHeight) / 2;
        var cropRect = new SKRectI(cropX, cropY, cropX + origWidth, cropY + origHeight);

        using var fullColorBitmap = SKBitmap.FromImage(rotatedSnapshot);
        using var croppedBitmap = new SKBitmap(origWidth, origHeight, false);
        bool extracted = fullColorBitmap.ExtractSubset(croppedBitmap, cropRect);
               
        if (!extracted)
        {
            throw new Exception("Cropping failed: unable to extract the desired subset.");
        }

        // Fax pages stay 1-bit as a Group 4 TIFF; all others become a quality-85 JPEG in a stream
        // rewound to 0 for the reader.
        if (encoding == ImageEncoding.Fax)
        {
            return GetImageAsCCITTGroup4Tiff(croppedBitmap);
        }

        using var croppedImage = SKImage.FromBitmap(croppedBitmap);
        using var data = croppedImage.Encode(SKEncodedImageFormat.Jpeg, 85);

        var memoryStream = new MemoryStream();
        data.SaveTo(memoryStream);
        memoryStream.Position = 0;

        return memoryStream; 
    } 

    /// <summary>
    /// Writes the whole image as one strip (ROWSPERSTRIP is the height). MINISWHITE makes a set bit
    /// black, which matches BitonalFromBitmap setting bits for dark pixels, and MSB2LSB matches its
    /// first-pixel-in-top-bit order.
    /// </summary>
    public static Stream GetImageAsCCITTGroup4Tiff(SKBitmap image)
    {
        var bitonalBitmapData = BitonalFromBitmap(image);

        var outputStream = new MemoryStream();

        var tiff = Tiff.ClientOpen("Output stream", "w", outputStream, new TiffStream());

        tiff.CreateDirectory();

        tiff.SetField(TiffTag.IMAGEWIDTH, new object[] { image.Width });

        tiff.SetField(TiffTag.IMAGELENGTH, new object[] { image.Height });

        tiff.SetField(TiffTag.ROWSPERSTRIP, new object[] { image.Height });

        tiff.SetField(TiffTag.SUBFILETYPE, new object[] { 0 });

        tiff.SetField(TiffTag.FILLORDER, new object[] { FillOrder.MSB2LSB });

        tiff.SetField(TiffTag.RESOLUTIONUNIT, new object[] { ResUnit.INCH });

        tiff.SetField(TiffTag.COMPRESSION, new object[] { Compression.CCITTFAX4 });

        tiff.SetField(TiffTag.PHOTOMETRIC, new object[] { Photometric.MINISWHITE });

        tiff.SetField(TiffTag.BITSPERSAMPLE, new object[] { 1 });

        tiff.SetField(TiffTag.SAMPLESPERPIXEL, new object[] { 1 });

        tiff.SetField(TiffTag.SOFTWARE, new object[] { "RALLEZO" });

        int offset = 0;

        // This row length matches bytesPerLine in BitonalFromBitmap: a width of 1001 gives 126
        // bytes, and the last byte holds a single pixel.
        int scanLength = ((image.Width + 7) / 8);

        for(int line = 0; line < image.Height; line++)
        {
            tiff.WriteScanline(bitonalBitmapData, offset, line, 0);

            offset += scanLength;
        }

        tiff.WriteDirectory();

        tiff.Flush();

        // The bytes are copied out after Flush and before Close, so the returned stream does not
        // rest on the stream the Tiff client writes to.
        var resultStream = new MemoryStream(outputStream.ToArray());
        resultStream.Position = 0;

        tiff.Close();

        return resultStream;
    }

    /// <summary>
    /// Reads 4 bytes per pixel and averages the first three, so channel order does not matter. A
    /// grey of 127 sets a black bit and 128 leaves it white. With width 10, each row takes 2 bytes:
    /// one full byte, then a partial byte whose top two bits are used.
    /// </summary>
    public unsafe static byte[] BitonalFromBitmap(SKBitmap bitmap)
    {
        int bytesPerLine = (bitmap.Width + 7) / 8;
        byte[] result = new byte[bytesPerLine * bitmap.Height];
        byte* rowPointer = (byte*)bitmap.GetPixels().ToPointer();

        for (int y = 0; y < bitmap.Height; y++)
        {
            int index = y * bytesPerLine;

            byte mask = 128;

            byte value = 0;

            byte* pixel = rowPointer;

            for (int x = 0; x < bitmap.Width; x++)
            {
                int grey = (*pixel + pixel[1] + pixel[2]) / 3;

                pixel += 4;

                int threshold = 128;

                if (grey < threshold)
                    value |= mask;

                if ((mask >>= 1) == 0)
                {
                    result[index++] = value;
                    mask = 128;
                    value = 0;
                }
            }

            // A row whose width is not a multiple of 8 leaves a partly filled byte, which is
            // stored here.
            if (mask != 128)
                result[index] = value;

            // Rows are stepped by RowBytes, not Width×4, so any row padding is skipped.
            rowPointer += bitmap.RowBytes;
        }

        return result;
    }

    private static byte[] GetPdfFromTiffStream(Stream inputTiffStream)
    {
        using var outputStream = new MemoryStream();

        // The TIFF is read straight from the stream returned by RotateFullResImage, which is
        // already rewound to 0.
        var inputTiff = Tiff.ClientOpen("InMemoryTiff", "r", inputTiffStream, new MemoryStreamTiffStream(inputTiffStream));

        if (inputTiff == null)
        {
            throw new Exception("Failed to open input TIFF from memory.");
        }

        var t2p = new T2P();

        t2p.m_outputfile = outputStream;

        t2p.m_pdf_defaultxres = 600;
        t2p.m_pdf_defaultyres = 600;

        // The PDF output side is a Tiff client over the T2P object, whose output file is
        // outputStream; write_pdf reads from inputTiff and writes through it.
        var outputTiff = Tiff.ClientOpen("PdfOutput", "w", t2p, new T2PStream());

        if (outputTiff == null)
        {
            throw new Exception("Failed to open output PDF Tiff stream.");
        }

        t2p.write_pdf(inputTiff, outputTiff);

        inputTiff.Close();
        outputTiff.Close();

        outputStream.Position = 0;

        return outputStream.ToArray();
    }

    /// <summary>
    /// Builds a new document holding only the image as page 0 and returns the saved bytes.
    /// </summary>
    public static byte[] CreateNewPdfFromImage(Stream imageStream, double pageWidth, double pageHeight)
    {
        using var outputMemoryStream = new MemoryStream();
        using var document = new PdfDocument("", null, true);

        AddPageToDocumentFromImage(document, imageStream, pageWidth, pageHeight, 0);

        document.Save(outputMemoryStream);

        return outputMemoryStream.ToArray();
    }

    public static void AddPageToDocumentFromImage(PdfDocument document, Stream imageStream, double pageWidth, double pageHeight, int newPageIndex)
    {
        int imageWidth = 0;
        int imageHeight = 0;

        // The image is decoded only to learn its pixel size.
        using (var skData = SKData.Create(imageStream))
        using (var skBitmap = SKBitmap.Decode(skData))
        {
            imageWidth = skBitmap.Width;
            imageHeight = skBitmap.Height;
        }

        // Decoding read the stream through, so it is rewound for AddImage to read it from the
        // start.
        imageStream.Position = 0;

        document.NewPage(newPageIndex, pageWidth, pageHeight);

        using var page = document.GetPage(newPageIndex);

        // Resize page to fit full image
        (double newPageWidth, double newPageHeight) = page.FitToPage(imageWidth, imageHeight);

        // The image is placed at the origin and fills the size returned by FitToPage.
        page.AddImage(imageStream, 0, 0, newPageWidth, newPageHeight);
    }
}
