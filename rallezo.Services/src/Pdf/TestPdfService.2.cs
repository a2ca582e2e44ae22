/*
 * Builds an eight-page test-print PDF in the temp folder for a given paper size and print type. It
 * first writes blank pages of that paper size with PdfiumLight. It then builds canvas objects for
 * each page (logo, title, paper and fold info, page number) from one set of templates positioned
 * in device-independent pixels. These are drawn onto the reopened document through the drawing
 * service, saved to a sibling temporary file, and moved over the blank file. The returned path
 * names the finished PDF; nothing here deletes it.
 */
using rallezo.Models;
using rallezo.Services.Editor.Models;
using rallezo.Services.Pdf.Models;
using rallezo.Services.TextAndNumbering;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.Domain.Entities;
using PdfiumLight;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform;

namespace rallezo.Services.Pdf;

public class TestPdfService : ITestPdfService
{
    private readonly IPdfDrawingService _pdfDrawingService;
    private readonly IFontService _fontService;
    private const int TestPrintPageCount = 8;
    /// <summary>
    /// Avalonia asset URI for the logo, read through AssetLoader.
    /// </summary>
    private static readonly Uri TestPrintLogoUri = new("avares://rallezo/Assets/rallezo-icon-black-white.png");

    public TestPdfService(IPdfDrawingService pdfDrawingService, IFontService fontService)
    {
        _pdfDrawingService = pdfDrawingService;
        _fontService = fontService;
    }

    public async Task<string> CreateTestPrintPdfAsync(PrintTypeModel printTypeModel, CancellationToken cancellationToken = default)
    {
        if (printTypeModel.PaperModel == null)
        {
            throw new ArgumentException("PrintTypeModel.PaperModel must be provided.", nameof(printTypeModel));
        }
        // The font list must be non-empty because GetTestPrintFontName falls back to the first
        // font.
        if (!_fontService.Fonts.Any())
        {
            throw new ServiceException("CouldNotLoadFonts");
        }

        double pageWidth = printTypeModel.PaperModel.WidthPdfUnits;
        double pageHeight = printTypeModel.PaperModel.HeightPdfUnits;
        // Zero or negative sizes are rejected before any file is created.
        if (pageWidth <= 0 || pageHeight <= 0)
        {
            throw new ArgumentException("Paper size must be greater than zero.", nameof(printTypeModel));
        }

        string outputPath = GetTempTestPrintPdfPath();

        CreateBlankPdf(outputPath, pageWidth, pageHeight, TestPrintPageCount);

        var pageCanvasObjects = await BuildTestPrintPageCanvasObjectsAsync(printTypeModel, pageWidth, pageHeight, cancellationToken);

        // Saving goes to a separate file because the blank PDF is still open for reading while the
        // drawn document is saved; for test-print-abc.pdf the temporary file is
        // test-print-abc.tmp.pdf.
        string tempSavePath = Path.Combine(
            Path.GetDirectoryName(outputPath)!,
            Path.GetFileNameWithoutExtension(outputPath) + ".tmp.pdf");

        using (var inputStream = File.Open(outputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var document = new PdfDocument(inputStream))
        {
            _pdfDrawingService.DrawPageCanvasObjectsToPdfDocument(document, pageCanvasObjects);

            using (var outputStream = File.Open(tempSavePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                document.Save(outputStream);
            }
        }

        // Replaces the blank file with the drawn one only after the input stream and document are
        // closed.
        PdfDrawingService.MoveTempFileToPath(tempSavePath, outputPath);

        return outputPath;
    }

    private async Task<List<PageCanvasObjectModel>> BuildTestPrintPageCanvasObjectsAsync(
        PrintTypeModel printTypeModel,
        double pageWidth,
        double pageHeight,
        CancellationToken cancellationToken)
    {
        var result = new List<PageCanvasObjectModel>();
        string fontName = GetTestPrintFontName();
        string paperSizeText = printTypeModel.PaperModel!.Name;
        string foldTypeText = GetPrintTypeDisplayText(printTypeModel.PrintType);
        byte[] logoBytes = await LoadLogoBytesAsync(cancellationToken);
        var (logoWidth, logoHeight) = GetScaledLogoSize(logoBytes, pageWidth, pageHeight);

        // The margin is 5% of the shorter side: a 595 by 842 page gives 29.75.
        double topMargin = Math.Min(pageWidth, pageHeight) * 0.05;
        double gapAfterLogo = 18;
        double lineGap = 14;
        // Each width takes the smaller of a page fraction and the page width minus 40, leaving at
        // least 20 units on each side when centred; at width 595 the title gets 416.5.
        double titleWidth = Math.Min(pageWidth * 0.7, pageWidth - 40);
        double infoWidth = Math.Min(pageWidth * 0.82, pageWidth - 40);
        double pageNumberWidth = Math.Min(pageWidth * 0.4, pageWidth - 40);

        // Every template is anchored TopCentre with a zero horizontal offset; its Y value is an
        // offset from that anchor.
        var logoTemplate = new ImageCanvasObjectModel
        {
            PositionAnchor = PageLocation.TopCentre,
            RelativeXDeviceIndependentPixels = 0,
            RelativeYDeviceIndependentPixels = topMargin,
            WidthDeviceIndependentPixels = logoWidth,
            HeightDeviceIndependentPixels = logoHeight,
            ImageData = logoBytes,
            ImageContentType = "image/png",
            ImageFileName = ""
        };

        // The title sits below the logo, and the info starts below the title's 40-unit box plus
        // the line gap. The 24-unit page-number box ends topMargin above the bottom of the page.
        double titleY = topMargin + logoHeight + gapAfterLogo;
        double infoY = titleY + 40 + lineGap;
        double pageNumberY = pageHeight - topMargin - 24;

        var titleTemplate = new TextCanvasObjectModel
        {
            PositionAnchor = PageLocation.TopCentre,
            RelativeXDeviceIndependentPixels = 0,
            RelativeYDeviceIndependentPixels = titleY,
            WidthDeviceIndependentPixels = titleWidth,
            HeightDeviceIndependentPixels = 40,
            Font = fontName,
            FontSize = 24,
            IsBold = true,
            IsItalic = false,
            HexColor = "#000000",
            TextAlignment = TextAlignment.Centre
        };

        var infoTemplate = new TextCanvasObjectModel
        {
            PositionAnchor = PageLocation.TopCentre,
            RelativeXDeviceIndependentPixels = 0,
            RelativeYDeviceIndependentPixels = infoY,
            WidthDeviceIndependentPixels = infoWidth,
            HeightDeviceIndependentPixels = 80,
            Font = fontName,
            FontSize = 16,
            IsBold = false,
            IsItalic = false,
            HexColor = "#000000",
            TextAlignment = TextAlignment.Centre
        };

        var pageNumberTemplate = new TextCanvasObjectModel
        {
            PositionAnchor = PageLocation.TopCentre,
            RelativeXDeviceIndependentPixels = 0,
            RelativeYDeviceIndependentPixels = pageNumberY,
            WidthDeviceIndependentPixels = pageNumberWidth,
            HeightDeviceIndependentPixels = 24,
            Font = fontName,
            FontSize = 14,
            IsBold = false,
            IsItalic = false,
            HexColor = "#000000",
            TextAlignment = TextAlignment.Centre
        };

        // Each page gets the same four objects from the templates, differing only in page index
        // and page-number text; cancellation is checked once per page.
        for (int pageIndex = 0; pageIndex < TestPrintPageCount; pageIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            result.Add(_pdfDrawingService.GetPageImageCanvasObjectModel(logoTemplate, pageIndex, pageWidth, pageHeight));
            result.Add(_pdfDrawingService.GetPageTextCanvasObjectModel(titleTemplate, "TEST PRINT", pageIndex, pageWidth, pageHeight));
            result.Add(_pdfDrawingService.GetPageTextCanvasObjectModel(infoTemplate, $"Paper size: {paperSizeText}\nFold type: {foldTypeText}", pageIndex, pageWidth, pageHeight));
            // The page index is zero-based, so the label shows one higher: index 0 prints Page 1.
            result.Add(_pdfDrawingService.GetPageTextCanvasObjectModel(pageNumberTemplate, $"Page {pageIndex + 1}", pageIndex, pageWidth, pageHeight));
        }

        return result;
    }

    private static void CreateBlankPdf(string outputPath, double pageWidth, double pageHeight, int pageCount)
    {
        string? directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using (var document = new PdfDocument(outputPath, null, true))
        {
            for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                // Each page is created at the paper size and disposed straight away; no content is
                // drawn on it.
                using (var page = document.NewPage(pageIndex, pageWidth, pageHeight))
                {
                }
            }

            // FileMode.Create truncates any existing file at outputPath before saving.
            using (var outputStream = File.Open(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                document.Save(outputStream);
            }
        }
    }

    private async Task<byte[]> LoadLogoBytesAsync(CancellationToken cancellationToken)
    {
        await using var stream = AssetLoader.Open(TestPrintLogoUri);
        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream, cancellationToken);
        return memoryStream.ToArray();
    }

    private static (double width, double height) GetScaledLogoSize(byte[] logoBytes, double pageWidth, double pageHeight)
    {
        // Decodes only to read the pixel dimensions; a null result means the bytes could not be
        // decoded as an image.
        using var bitmap = SkiaSharp.SKBitmap.Decode(logoBytes);
        if (bitmap == null)
        {
            throw new ServiceException("CouldNotDecodeLogoImage");
        }

        double maxWidth = pageWidth * 0.22;
        double maxHeight = pageHeight * 0.10;
        // The logo fits within 22% of page width and 10% of page height, keeping its aspect ratio.
        // A 512 by 512 logo on a 595 by 842 page gets scale min(130.9/512, 84.2/512), so it comes
        // out about 84.2 by 84.2.
        double scale = Math.Min(maxWidth / bitmap.Width, maxHeight / bitmap.Height);

        return (bitmap.Width * scale, bitmap.Height * scale);
    }

    private string GetTestPrintFontName()
    {
        // Prefers Arial, then Helvetica, then Calibri by exact name; otherwise it uses the first
        // loaded font.
        var orderedFonts = new[] { "Arial", "Helvetica", "Calibri" };
        foreach (string font in orderedFonts)
        {
            var matched = _fontService.Fonts.FirstOrDefault(f => f.Name == font);
            if (matched != null)
            {
                return matched.Name;
            }
        }

        return _fontService.Fonts.First().Name;
    }

    private static string GetPrintTypeDisplayText(PrintType printType)
    {
        // Print types not listed fall back to the enum member name.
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
        string tempDirectory = Path.Combine(Path.GetTempPath(), "rallezo", "test-prints");
        Directory.CreateDirectory(tempDirectory);
        // A new GUID in its 32-digit form on each call keeps repeated test prints from colliding.
        return Path.Combine(tempDirectory, $"test-print-{Guid.NewGuid():N}.pdf");
    }
}
