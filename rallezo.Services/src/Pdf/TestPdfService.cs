/*
 * Builds an eight-page test PDF in the temp folder, sized to the chosen paper, and returns its
 * path. CreateTestPrintPdfAsync validates the paper and fonts, then writes blank pages.
 * BuildTestPrintPageCanvasObjectsAsync supplies one logo, title, info and page-number object per
 * page. The blank file is then reopened, those objects go to the drawing service, and the result
 * is saved. The layout is fixed once per call from the page size and the logo's decoded pixel
 * size, then stamped onto every page index. Saving goes to a sibling temp file handed to
 * FileAccessRetry.ReplaceFile, because the blank file is still open for reading while the drawn
 * document is written.
 */
using Avalonia.Platform;
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.Editor.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Pdf.Models;
using rallezo.Services.TextAndNumbering;
using PdfiumLight;
using SkiaSharp;

namespace rallezo.Services.Pdf;

public class TestPdfService : ITestPdfService
{
    /// <summary>
    /// Loaded through Avalonia's asset loader, so the PNG must be built into the app as a resource
    /// at this path.
    /// </summary>
    private static readonly Uri TestPrintLogoUri = new("avares://rallezo/Assets/rallezo-icon-black-white.png");

    private readonly IPdfDrawingService _pdfDrawingService;
    private readonly IFontService _fontService;
    /// <summary>
    /// Every page carries the same content apart from its "Page n" label.
    /// </summary>
    private const int TestPrintPageCount = 8;

    public TestPdfService(IPdfDrawingService pdfDrawingService, IFontService fontService)
    {
        _pdfDrawingService = pdfDrawingService;
        _fontService = fontService;
    }

    public async Task<string> CreateTestPrintPdfAsync(PrintTypeModel printTypeModel, CancellationToken cancellationToken = default)
    {
        // These checks all run before any file is written. The paper must be present, and the font
        // service must list at least one font, which GetTestPrintFontName relies on for its
        // fallback. Both dimensions must be positive, since zero or negative sizes would also make
        // the logo and width math meaningless.
        if (printTypeModel.PaperModel is null)
            throw new ArgumentException("PrintTypeModel.PaperModel must be provided.", nameof(printTypeModel));

        if (!_fontService.Fonts.Any())
            throw new ServiceException("CouldNotLoadFonts");

        var pageWidth = printTypeModel.PaperModel.WidthPdfUnits;
        var pageHeight = printTypeModel.PaperModel.HeightPdfUnits;

        if (pageWidth <= 0 || pageHeight <= 0)
            throw new ArgumentException("Paper size must be greater than zero.", nameof(printTypeModel));

        var outputPath = GetTempTestPrintPdfPath();

        // The pages exist on disk before anything is drawn; the drawing service then works on this
        // file reopened as a document.
        CreateBlankPdf(outputPath, pageWidth, pageHeight, TestPrintPageCount);

        var pageCanvasObjects = await BuildTestPrintPageCanvasObjectsAsync(
            printTypeModel,
            pageWidth,
            pageHeight,
            cancellationToken);

        // For "test-print-abc.pdf" this gives "test-print-abc.tmp.pdf" in the same folder.
        var tempSavePath = Path.Combine(
            Path.GetDirectoryName(outputPath)!,
            $"{Path.GetFileNameWithoutExtension(outputPath)}.tmp.pdf");

        // The input stream stays open while the document is drawn and saved, which is why the
        // output goes to the separate temp path instead of the file being read.
        using (var inputStream = File.Open(outputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var document = new PdfDocument(inputStream, null))
        {
            _pdfDrawingService.DrawPageCanvasObjectsToPdfDocument(document, pageCanvasObjects);

            using (var outputStream = File.Open(tempSavePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                document.Save(outputStream);
            }
        }

        // Runs only after both using blocks close, so the input file is released before it is
        // replaced.
        FileAccessRetry.ReplaceFile(tempSavePath, outputPath);

        return outputPath;
    }

    /// <summary>
    /// Returns four objects per page in logo, title, info, page-number order, 32 in total for eight
    /// pages. Templates hold the shared layout, and the drawing service receives each template with
    /// the page index and page size to produce the per-page model.
    /// </summary>
    private async Task<List<PageCanvasObjectModel>> BuildTestPrintPageCanvasObjectsAsync(
        PrintTypeModel printTypeModel,
        double pageWidth,
        double pageHeight,
        CancellationToken cancellationToken)
    {
        var result = new List<PageCanvasObjectModel>();

        var fontName = GetTestPrintFontName();

        var paperSizeText = printTypeModel.PaperModel!.Name;
        var foldTypeText = GetPrintTypeDisplayText(printTypeModel.PrintType);

        var logoBytes = await LoadLogoBytesAsync(cancellationToken);
        var (logoWidth, logoHeight) = GetScaledLogoSize(logoBytes, pageWidth, pageHeight);

        const double lineGap = 14.0;

        // The margin is 5% of the shorter side; for a 595 × 842 page that is 29.75.
        var topMargin = Math.Min(pageWidth, pageHeight) * 0.05;
        const double gapAfterLogo = 18.0;

        // Each width takes a share of the page but leaves at least 40 units of slack. The second
        // bound wins only on narrow pages: for the title below about 133 units wide, so a 100-wide
        // page gives 60 instead of 70.
        var titleWidth = Math.Min(pageWidth * 0.70, pageWidth - 40);
        var infoWidth = Math.Min(pageWidth * 0.82, pageWidth - 40);
        var pageNumberWidth = Math.Min(pageWidth * 0.40, pageWidth - 40);

        var logoTemplate = new ImageCanvasObjectModel
        {
            PositionAnchor = PageLocation.TopLeft,
            RelativeXPdfUnits = 0,
            RelativeYPdfUnits = topMargin,
            WidthPdfUnits = logoWidth,
            HeightPdfUnits = logoHeight,
            ImageData = logoBytes,
            ImageContentType = "image/png",
            ImageFileName = ""
        };

        // Stacking from the top for 595 × 842 with an 84.2-high logo puts the title at 131.95. The
        // info sits at 185.95, after the 40-high title box and the 14 gap. The page number is at
        // 788.25, so its 24-high box ends one margin above the bottom edge.
        var titleY = topMargin + logoHeight + gapAfterLogo;
        var infoY = titleY + 40 + lineGap;
        var pageNumberY = pageHeight - topMargin - 24;

        var titleTemplate = new TextCanvasObjectModel
        {
            PositionAnchor = PageLocation.TopLeft,
            RelativeXPdfUnits = 0,
            RelativeYPdfUnits = titleY,
            WidthPdfUnits = titleWidth,
            HeightPdfUnits = 40,
            Font = fontName,
            FontSize = 24,
            IsBold = true,
            IsItalic = false,
            HexColor = "#000000",
            TextAlignment = TextAlignment.Center
        };

        var infoTemplate = new TextCanvasObjectModel
        {
            PositionAnchor = PageLocation.TopLeft,
            RelativeXPdfUnits = 0,
            RelativeYPdfUnits = infoY,
            WidthPdfUnits = infoWidth,
            HeightPdfUnits = 80,
            Font = fontName,
            FontSize = 16,
            IsBold = false,
            IsItalic = false,
            HexColor = "#000000",
            TextAlignment = TextAlignment.Center
        };

        var pageNumberTemplate = new TextCanvasObjectModel
        {
            PositionAnchor = PageLocation.TopLeft,
            RelativeXPdfUnits = 0,
            RelativeYPdfUnits = pageNumberY,
            WidthPdfUnits = pageNumberWidth,
            HeightPdfUnits = 24,
            Font = fontName,
            FontSize = 14,
            IsBold = false,
            IsItalic = false,
            HexColor = "#000000",
            TextAlignment = TextAlignment.Center
        };

        for (var pageIndex = 0; pageIndex < TestPrintPageCount; pageIndex++)
        {
            // Cancellation is checked once per page; the blank PDF has already been written by
            // this point.
            cancellationToken.ThrowIfCancellationRequested();

            result.Add(_pdfDrawingService.GetPageImageCanvasObjectModel(
                logoTemplate,
                pageIndex,
                pageWidth,
                pageHeight));

            result.Add(_pdfDrawingService.GetPageTextCanvasObjectModel(
                titleTemplate,
                "TEST PRINT",
                pageIndex,
                pageWidth,
                pageHeight));

            result.Add(_pdfDrawingService.GetPageTextCanvasObjectModel(
                infoTemplate,
                "Paper size: " + paperSizeText + "\nFold type: " + foldTypeText,
                pageIndex,
                pageWidth,
                pageHeight));

            result.Add(_pdfDrawingService.GetPageTextCanvasObjectModel(
                pageNumberTemplate,
                $"Page {pageIndex + 1}",
                pageIndex,
                pageWidth,
                pageHeight));
        }

        return result;
    }

    private static void CreateBlankPdf(string outputPath, double pageWidth, double pageHeight, int pageCount)
    {
        var directory = Path.GetDirectoryName(outputPath);
        // Skipped when the path has no directory part, such as a bare file name.
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        using var document = new PdfDocument(outputPath, null, true);

        for (var i = 0; i < pageCount; i++)
        {
            // The page handle is released at once; only the page's presence in the document is
            // needed.
            using var _ = document.NewPage(i, pageWidth, pageHeight);
        }

        // FileMode.Create truncates any existing file at the path before the document is written.
        using var stream = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        document.Save(stream);
    }

    private async Task<byte[]> LoadLogoBytesAsync(CancellationToken cancellationToken)
    {
        await using var stream = AssetLoader.Open(TestPrintLogoUri);
        using var memoryStream = new MemoryStream();
        // Copying to memory gives a byte array that is both decoded for its size and embedded in
        // the image model; the token can cancel the copy.
        await stream.CopyToAsync(memoryStream, cancellationToken);
        return memoryStream.ToArray();
    }

    private static (double width, double height) GetScaledLogoSize(byte[] logoBytes, double pageWidth, double pageHeight)
    {
        using var bitmap = SKBitmap.Decode(logoBytes);
        // Decoding yields null for data SkiaSharp cannot read, which is reported as a service
        // error.
        if (bitmap is null)
            throw new ServiceException("CouldNotDecodeLogoImage");

        var maxWidth = pageWidth * 0.22;
        var maxHeight = pageHeight * 0.10;

        // Taking the smaller ratio keeps the aspect ratio while fitting both bounds, and it can
        // enlarge as well as shrink. A 512 × 512 image on 595 × 842 has limits 130.9 and 84.2, so
        // the scale is about 0.164 and the logo is 84.2 square, bounded by height.
        var scale = Math.Min(
            maxWidth / bitmap.Width,
            maxHeight / bitmap.Height);

        var width = bitmap.Width * scale;
        var height = bitmap.Height * scale;

        return (width, height);
    }

    private string GetTestPrintFontName()
    {
        // Names are tried in order with an exact, case-sensitive match. The first listed font is
        // the fallback, and First() cannot throw on this path only because the caller has already
        // checked that the list is not empty.
        string[] preferredFonts =
        [
            "Arial",
            "Helvetica",
            "Calibri"
        ];

        foreach (var font in preferredFonts)
        {
            var match = _fontService.Fonts.FirstOrDefault(f => f.Name == font);
            if (match != null)
                return match.Name;
        }

        return _fontService.Fonts.First().Name;
    }

    private static string GetPrintTypeDisplayText(PrintType printType)
    {
        // Unlisted enum values fall back to their enum name rather than throwing.
        return printType switch
        {
            PrintType.SingleSided => "Single sided",
            PrintType.DoubleSidedLongEdge => "Double sided long edge",
            PrintType.DoubleSidedShortEdge => "Double sided short edge",
            PrintType.Booklet => "Booklet",
            PrintType.TwoUp => "Two-up",
            _ => printType.ToString()
        };
    }

    private static string GetTempTestPrintPdfPath()
    {
        var directory = Path.Combine(
            Path.GetTempPath(),
            "rallezo",
            "test-prints");

        Directory.CreateDirectory(directory);

        // Format "N" writes the GUID as 32 hex digits without hyphens, giving each call its own
        // file name so runs do not overwrite one another.
        return Path.Combine(
            directory,
            $"test-print-{Guid.NewGuid():N}.pdf");
    }
}
