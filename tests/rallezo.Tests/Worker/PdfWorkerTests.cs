/*
 * Runs the worker's jobs against one built worker process, which xUnit shares across every test in
 * the class through the fixture. Each test writes an input file into the worker's folder, sends
 * one request, and checks the response type and contents. The helpers make the inputs: PdfSharp
 * one-page PDFs, a synthetic skewed scan drawn with SkiaSharp, and a fax-coded PDF built through
 * LibTiff and T2P. PdfiumLight opens the PDF bytes the worker sends back.
 */
using BitMiracle.LibTiff.Classic;
using PdfSharp.Drawing;
using PdfiumLight;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using rallezoPdfWorker;
using SkiaSharp;
using Tiff2Pdf;
using Xunit;

namespace rallezo.Tests.Worker;

/// <summary>
/// The worker's jobs, asked of the built worker process over its pipe.
/// </summary>
public sealed class PdfWorkerTests(PdfWorkerProcess worker) : IClassFixture<PdfWorkerProcess>
{
    [Fact]
    public async Task RenderPage_AnswersWithThePageDrawnAtScale()
    {
        // The 200 by 300 point page has a 100 by 150 black rectangle at its origin.
        var path = Save("render.pdf", 200, 300, graphics => graphics.DrawRectangle(XBrushes.Black, 0, 0, 100, 150));

        var response = await worker.SendAsync(new RenderPageRequest { FilePath = path, PageIndex = 0, Scale = 2 });

        var render = Assert.IsType<RenderPageResponse>(response);
        using var image = SKBitmap.Decode(render.ImageData);
        // At scale 2, the 200 by 300 point page becomes 400 by 600 pixels.
        Assert.Equal((400, 600), (image.Width, image.Height));
        // The black quarter of the page is the top left one.
        Assert.Equal(SKColors.Black, image.GetPixel(100, 150));
        // (300, 450) is the centre of the bottom-right quarter, which nothing draws on.
        Assert.Equal(SKColors.White, image.GetPixel(300, 450));
    }

    [Fact]
    public async Task DeskewPage_SkewedPage_AnswersWithTheAngleAndTheStraightenedPage()
    {
        using var scan = Scan(3);
        using var jpeg = scan.Encode(SKEncodedImageFormat.Jpeg, 90);
        var path = Save("skewed.pdf", 200, 300, graphics =>
        {
            // The 1000 by 1500 pixel scan is stretched over the 200 by 300 point page, which is 5
            // pixels per point or 360 DPI.
            using var image = XImage.FromStream(new MemoryStream(jpeg.ToArray()));
            graphics.DrawImage(image, 0, 0, 200, 300);
        });

        var response = await worker.SendAsync(new DeskewPageRequest { FilePath = path, PageIndex = 0 });

        var deskew = Assert.IsType<DeskewPageResponse>(response);
        Assert.False(deskew.Skip);
        // Turned 3 degrees clockwise, the page is turned back by as much.
        Assert.InRange(deskew.Angle, -3.5, -2.5);
        using var document = new PdfDocument(new MemoryStream(deskew.PdfPageData), null);
        Assert.Equal(1, document.PageCount());
        // The straightened page keeps the input page's size.
        Assert.Equal(new SKSize(200, 300), document.GetPageSize(0));
    }

    [Fact]
    public async Task DeskewPage_FaxCodedPage_AnswersWithAFaxCodedPage()
    {
        var path = Path.Combine(worker.Folder, "fax.pdf");
        using (var scan = Scan(3))
            File.WriteAllBytes(path, FaxPdf(scan, 360));

        var response = await worker.SendAsync(new DeskewPageRequest { FilePath = path, PageIndex = 0 });

        var deskew = Assert.IsType<DeskewPageResponse>(response);
        using var document = new PdfDocument(new MemoryStream(deskew.PdfPageData), null);
        using var page = document.GetPage(0);
        Assert.Equal(1, document.PageCount());
        // A fax-coded input must come back fax-coded, not re-encoded as some other image type.
        Assert.Equal(ImageEncoding.Fax, page.GetMainImageEncoding());
        // The page is rendered to whole pixels at 600 DPI, so its width comes back within one of them.
        Assert.Equal(200, page.Width, 72d / 600);
        Assert.Equal(300, page.Height, 72d / 600);
    }

    [Fact]
    public async Task DeskewPage_StraightPage_AnswersSkip()
    {
        var path = Save("straight.pdf", 216, 324, graphics =>
        {
            // 44 level lines from y = 30 to 288 give a page with no skew to detect.
            for (var y = 30; y < 290; y += 6)
                graphics.DrawLine(new XPen(XColors.Black, 1), 20, y, 196, y);
        });

        var response = await worker.SendAsync(new DeskewPageRequest { FilePath = path, PageIndex = 0 });

        var deskew = Assert.IsType<DeskewPageResponse>(response);
        Assert.True(deskew.Skip);
        Assert.Equal(0, deskew.Angle);
    }

    [Fact]
    public async Task MissingFile_AnswersAnErrorCodedFileNotFound()
    {
        var path = Path.Combine(worker.Folder, "missing.pdf");

        var response = await worker.SendAsync(new RenderPageRequest { FilePath = path, PageIndex = 0, Scale = 1 });

        var error = Assert.IsType<ErrorResponse>(response);
        Assert.Equal(ErrorCodes.FileNotFound, error.ErrorCode);
        // The error carries the path that was asked for.
        Assert.Equal(path, error.FilePath);
    }

    [Fact]
    public async Task UnknownCommand_AnswersAnErrorWithoutCode()
    {
        var response = await worker.SendAsync(new PrintPageRequest());

        var error = Assert.IsType<ErrorResponse>(response);
        Assert.Null(error.ErrorCode);
        Assert.Null(error.FilePath);
        Assert.Contains("PrintPage", error.ErrorMessage);
    }

    /// <summary>A command the worker does not know.</summary>
    private sealed class PrintPageRequest : PDFRequest
    {
        /// <summary>
        /// The worker is expected to reject this name as a command it does not handle.
        /// </summary>
        public override string Command => "PrintPage";
    }

    /// <summary>A one-page PDF of <paramref name="width"/> by <paramref name="height"/> points, drawn by <paramref name="draw"/>.</summary>
    private string Save(string name, double width, double height, Action<XGraphics> draw)
    {
        // The full name separates PdfSharp's document from PdfiumLight's PdfDocument, which the
        // tests use to read responses.
        var document = new PdfSharp.Pdf.PdfDocument();
        var page = document.AddPage();
        page.Width = XUnit.FromPoint(width);
        page.Height = XUnit.FromPoint(height);
        // The graphics object is disposed before the document is saved.
        using (var graphics = XGraphics.FromPdfPage(page))
            draw(graphics);

        var path = Path.Combine(worker.Folder, name);
        document.Save(path);
        return path;
    }

    /// <summary>A scanned-looking page of dashed lines, turned clockwise by <paramref name="degrees"/>.</summary>
    private static SKBitmap Scan(float degrees)
    {
        // 1000 by 1500 pixels has the same 2:3 ratio as the 200 by 300 point pages it fills.
        var bitmap = new SKBitmap(1000, 1500);
        using var canvas = new SKCanvas(bitmap);
        using var ink = new SKPaint { Color = SKColors.Black, StrokeWidth = 6 };
        canvas.Clear(SKColors.White);
        // Turning about the centre (500, 750) keeps the rotated dashes on the canvas, and a
        // positive angle turns clockwise in Skia's downward y axis.
        canvas.RotateDegrees(degrees, 500, 750);
        // This draws 30 rows 40 pixels apart, each with 12 dashes that are 40 pixels long with 20
        // pixel gaps.
        for (var y = 150; y < 1350; y += 40)
            for (var x = 150; x < 850; x += 60)
                canvas.DrawLine(x, y, x + 40, y, ink);
        return bitmap;
    }

    /// <summary>The scan as a page holding it as a CCITT Group 4 image, made the way the worker makes its own.</summary>
    private static byte[] FaxPdf(SKBitmap scan, float dpi)
    {
        using var tiff = PDFRenderer.GetImageAsCCITTGroup4Tiff(scan);
        using var pdf = new MemoryStream();
        // The converter writes its PDF into the memory stream, with dpi setting the default
        // resolution used for the page size.
        var converter = new T2P { m_outputfile = pdf, m_pdf_defaultxres = dpi, m_pdf_defaultyres = dpi };
        // The TIFF is read from memory through the LibTiff client stream.
        var input = Tiff.ClientOpen("scan", "r", tiff, new MemoryStreamTiffStream(tiff));
        var output = Tiff.ClientOpen("pdf", "w", converter, new T2PStream());
        converter.write_pdf(input, output);
        // Both TIFF handles are closed before the PDF bytes are copied out of the stream.
        input.Close();
        output.Close();
        return pdf.ToArray();
    }
}
