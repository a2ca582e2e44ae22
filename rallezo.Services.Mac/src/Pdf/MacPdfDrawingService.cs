/*
 * Builds a print-ready PDF from a staged document in one of two ways. Both render each source page
 * to a bitmap through the base class and draw it as an image on a new page of a SkiaSharp PDF
 * written to outputPath. In the driver-managed path every requested page gets its own output page,
 * placed by MacPrintLayoutCalculator and optionally shifted by MacTwoUpCompensationHelper. In the
 * application-managed path each sheet plan becomes one output page holding several placements,
 * each fitted into its own cell. Both paths open the source through PdfiumLight with the staged
 * password, read text overlays once up front, and log the geometry of every page.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using rallezo.Domain.Entities;
using rallezo.Services.Canvas;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Mac.Printing;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Pdf.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.TextAndNumbering;
using PdfiumLight;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace rallezo.Services.Mac.Pdf
{
    public class MacPdfDrawingService : PdfDrawingService, IMacPdfDrawingService
    {
        private readonly ILogger _logger;

        public MacPdfDrawingService(
            IFileService fileService,
            IFontService fontService,
            IEditorService editorService,
            ILoggerFactory loggerFactory)
            : base(
                fileService,
                fontService,
                editorService,
                null)
        {
            // The logger category is a fixed string rather than the class type name, so every
            // diagnostic line from both print paths shares it.
            _logger = loggerFactory.CreateLogger("Printing.Diagnostics");
        }

        /// <summary>
        /// Produces one output page per entry of oneBasedPagesInOrder, in list order; duplicates
        /// are not filtered and render the same page again, and an empty list yields a PDF with no
        /// pages. Every output page has the size of pageBounds, and the returned value is
        /// outputPath itself.
        /// </summary>
        public async Task<string> CreatePrintJobPdfAsync(
            StagedPDFFileModel stagedFile,
            IReadOnlyList<int> oneBasedPagesInOrder,
            string outputPath,
            SKRect layoutTargetRectPoints,
            SKRect actualPrintableRect,
            SKRect pageBounds,
            PrintType printType,
            MacPrintSettingsModel printSettings)
        {
            // The directory must exist before File.Open with FileMode.Create runs below; an
            // existing file at outputPath is truncated.
            EnsureOutputDirectory(outputPath);

            // Overlays are fetched once and passed to every page render instead of being read
            // again per page.
            IEnumerable<PageTextCanvasObjectModel> pageTextCanvasObjects =
                await GetPageTextCanvasObjectsForPrinting(stagedFile);

            using FileStream inputStream = FileAccessRetry.OpenRead(stagedFile.FullFileName);
            using PdfDocument sourceDocument = new PdfDocument(
                inputStream,
                stagedFile.Password);

            using FileStream outputStream = File.Open(
                outputPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None);

            using SKDocument outputPdf = SKDocument.CreatePdf(outputStream);

            // Counts output pages, not source page numbers; it drives the left/right choice and
            // the logged OutputPageIndex.
            int pageIndex = 0;
            foreach (int oneBasedPageNumber in oneBasedPagesInOrder)
            {
                // Checked before any size lookup or rendering, so a page outside 1..NumPages
                // throws ArgumentOutOfRangeException and stops the loop.
                ValidatePageNumber(
                    stagedFile,
                    oneBasedPageNumber);

                // GetPageSize takes a zero-based index, hence the minus one: page 3 reads index 2.
                // This size drives the layout, while the pixels come from the render below.
                Size sourceSize =
                    GetPageSize(
                        sourceDocument,
                        oneBasedPageNumber - 1);

                using SKBitmap renderedBitmap =
                    PrintPageNotMadeServiceException.Rendering(
                        stagedFile.FileNameExtension,
                        oneBasedPageNumber,
                        () =>
                            GetRenderedPageForPrinting(
                                sourceDocument,
                                oneBasedPageNumber,
                                pageTextCanvasObjects));

                using SKImage image = SKImage.FromBitmap(renderedBitmap);

                using SKCanvas canvas =
                    outputPdf.BeginPage(
                        pageBounds.Width,
                        pageBounds.Height);

                // Fills the whole sheet white, so every area outside the destination rect has a
                // defined background.
                canvas.Clear(SKColors.White);

                SKRect destinationRectBeforeCompensation =
                    MacPrintLayoutCalculator.CalculateDestinationRect(
                        (float)sourceSize.Width,
                        (float)sourceSize.Height,
                        layoutTargetRectPoints,
                        pageBounds,
                        printType,
                        printSettings);

                // Booklet uses the opposite parity: output index 0 counts as left for other print
                // types but as right for Booklet, and index 1 the reverse.
                bool isLeftLogicalPage =
                    printType == PrintType.Booklet
                        ? pageIndex % 2 != 0
                        : pageIndex % 2 == 0;

                // Compensation is considered only when imposition is driver-managed and the mode is
                // Compensate; any other combination draws at the calculator's rect
                // unchanged.
                bool shouldApplyCompensation =
                    printSettings.ImpositionMode == ImpositionMode.DriverManaged
                    &&
                    printSettings.PrintableAreaCompensationMode ==
                        PrintableAreaCompensationMode.Compensate;

                // The helper gets the sheet bounds, the printable rect reported for the printer
                // and the side of the logical page, and returns the rect to draw at.
                SKRect destinationRect =
                    shouldApplyCompensation
                        ? MacTwoUpCompensationHelper.ApplyIfNeeded(
                            destinationRectBeforeCompensation,
                            pageBounds,
                            actualPrintableRect,
                            printType,
                            isLeftLogicalPage)
                        : destinationRectBeforeCompensation;

                // Logs the rect both before and after compensation, so a shift can be read from
                // one line; the two are equal whenever compensation is off.
                _logger.LogInformation(
                    "Mac driver-managed print page layout | Document={DocumentName} | PageNumber={PageNumber} | OutputPageIndex={OutputPageIndex} | PrintType={PrintType} | ImpositionMode={ImpositionMode} | PrintableAreaCompensationMode={PrintableAreaCompensationMode} | SourceSizePoints={SourceSizePoints} | LayoutTargetRectPoints={LayoutTargetRect} | PrintableRectPoints={PrintableRect} | PageBoundsPoints={PageBounds} | DestRectBeforeCompensationPoints={DestRectBeforeCompensation} | DestRectPoints={DestRect} | IsLeftLogicalPage={IsLeftLogicalPage}",
                    stagedFile.FileNameExtension,
                    oneBasedPageNumber,
                    pageIndex,
                    printType,
                    printSettings.ImpositionMode,
                    printSettings.PrintableAreaCompensationMode,
                    SizeToString(
                        new SKSize(
                            (float)sourceSize.Width,
                            (float)sourceSize.Height)),
                    RectToString(layoutTargetRectPoints),
                    RectToString(actualPrintableRect),
                    RectToString(pageBounds),
                    RectToString(destinationRectBeforeCompensation),
                    RectToString(destinationRect),
                    isLeftLogicalPage);

                // DrawImage stretches the bitmap to fill destinationRect, so the rect, not the
                // bitmap's pixel size, sets the printed size.
                canvas.DrawImage(
                    image,
                    destinationRect);

                outputPdf.EndPage();
                // Advanced only after EndPage, so each page's parity and log index match its
                // position in the output.
                pageIndex++;
            }

            // Close finishes the PDF while the output stream is still open; the using declarations
            // then dispose the document and streams in reverse order of declaration.
            outputPdf.Close();

            return outputPath;
        }

        /// <summary>
        /// Draws one output page per sheet plan that has placements, in list order, with each
        /// placement positioned by its own cell.
        /// </summary>
        public async Task<string> CreateApplicationManagedPrintJobPdfAsync(
            StagedPDFFileModel stagedFile,
            IReadOnlyList<MacSheetRenderPlan> sheetPlans,
            string outputPath,
            SKRect physicalSafeRect,
            SKRect printableRect,
            SKRect pageBounds,
            PrintType printType,
            MacPrintSettingsModel printSettings)
        {
            // Every argument and geometry check runs before the output directory or any file is
            // touched, so a rejected call creates no output file.
            ArgumentNullException.ThrowIfNull(stagedFile);
            ArgumentNullException.ThrowIfNull(sheetPlans);
            ArgumentNullException.ThrowIfNull(printSettings);

            if (printType != PrintType.TwoUp
                &&
                printType != PrintType.Booklet)
            {
                throw new InvalidOperationException(
                    $"Application-managed sheet composition is only valid for " +
                    $"TwoUp or Booklet printing. PrintType={printType}");
            }

            // An empty list is rejected, but a list whose plans all have no placements passes and
            // yields a PDF with no pages.
            if (sheetPlans.Count == 0)
            {
                throw new InvalidOperationException(
                    "Cannot create an application-managed print PDF with no sheet plans.");
            }

            // Zero or negative sizes are rejected; an inverted rect with Right less than Left has
            // a negative Width in SkiaSharp and fails here too.
            if (pageBounds.Width <= 0
                ||
                pageBounds.Height <= 0)
            {
                throw new InvalidOperationException(
                    "Invalid physical page bounds. " +
                    $"pageBounds={RectToString(pageBounds)}");
            }

            // physicalSafeRect is only checked and logged; where each page lands comes from the
            // placements' CellRect values.
            if (physicalSafeRect.Width <= 0
                ||
                physicalSafeRect.Height <= 0)
            {
                throw new InvalidOperationException(
                    "Invalid physical safe rect. " +
                    $"physicalSafeRect={RectToString(physicalSafeRect)}");
            }

            EnsureOutputDirectory(outputPath);

            IEnumerable<PageTextCanvasObjectModel> pageTextCanvasObjects =
                await GetPageTextCanvasObjectsForPrinting(stagedFile);

            using FileStream inputStream = FileAccessRetry.OpenRead(stagedFile.FullFileName);
            using PdfDocument sourceDocument = new PdfDocument(
                inputStream,
                stagedFile.Password);

            using FileStream outputStream = File.Open(
                outputPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None);

            using SKDocument outputPdf = SKDocument.CreatePdf(outputStream);

            // sideIndex is the position in sheetPlans, so when empty plans are skipped the logged
            // SideIndex has gaps and no longer equals the output page number.
            for (int sideIndex = 0; sideIndex < sheetPlans.Count; sideIndex++)
            {
                MacSheetRenderPlan sheetPlan = sheetPlans[sideIndex];

                if (sheetPlan.Placements.Count == 0)
                {
                    continue;
                }

                using SKCanvas canvas =
                    outputPdf.BeginPage(
                        pageBounds.Width,
                        pageBounds.Height);

                canvas.Clear(SKColors.White);

                _logger.LogInformation(
                    "Mac application-managed sheet layout | Document={DocumentName} | PrintType={PrintType} | SideIndex={SideIndex} | ImpositionMode={ImpositionMode} | PrintableAreaMode={PrintableAreaMode} | PageBoundsPoints={PageBounds} | PrintableRectPoints={PrintableRect} | PhysicalSafeRectPoints={PhysicalSafeRect} | Placements={PlacementCount}",
                    stagedFile.FileNameExtension,
                    printType,
                    sideIndex,
                    printSettings.ImpositionMode,
                    printSettings.PrintableAreaMode,
                    RectToString(pageBounds),
                    RectToString(printableRect),
                    RectToString(physicalSafeRect),
                    sheetPlan.Placements.Count);

                // Placements are drawn in list order onto the same canvas, so a later placement
                // covers an earlier one wherever cells overlap.
                foreach (MacSheetPagePlacement placement in sheetPlan.Placements)
                {
                    DrawApplicationManagedPlacement(
                        canvas,
                        sourceDocument,
                        stagedFile,
                        placement,
                        pageTextCanvasObjects,
                        printSettings,
                        printType,
                        sideIndex);
                }

                outputPdf.EndPage();
            }

            outputPdf.Close();

            return outputPath;
        }

        /// <summary>
        /// Fills one cell. A blank slot is logged and left white from the sheet clear; any other
        /// slot renders its page and fits it inside the cell using the settings' scale mode,
        /// margins and alignment.
        /// </summary>
        private void DrawApplicationManagedPlacement(
            SKCanvas canvas,
            PdfDocument sourceDocument,
            StagedPDFFileModel stagedFile,
            MacSheetPagePlacement placement,
            IEnumerable<PageTextCanvasObjectModel> pageTextCanvasObjects,
            MacPrintSettingsModel printSettings,
            PrintType printType,
            int sideIndex)
        {
            if (placement.IsBlank)
            {
                _logger.LogInformation(
                    "Mac imposed blank slot | Document={DocumentName} | PrintType={PrintType} | SideIndex={SideIndex} | Slot={Slot} | CellRectPoints={CellRect}",
                    stagedFile.FileNameExtension,
                    printType,
                    sideIndex,
                    placement.SlotName,
                    RectToString(placement.CellRect));

                return;
            }

            // A non-blank placement is treated as carrying a page; the null-forgiving operator
            // only silences the nullable warning.
            RenderablePageModel page =
                placement.Page!;

            ValidatePageNumber(
                stagedFile,
                page.PageNumber);

            Size sourceSize =
                GetPageSize(
                    sourceDocument,
                    page.PageNumber - 1);

            // Because the cell is passed as the target, margins and alignment are applied within
            // the cell rather than the whole sheet.
            PrintLayoutOptions layoutOptions =
                new(
                    printSettings.ScaleMode,
                    printSettings.Margins,
                    printSettings.Alignment);

            SKRect destinationRect =
                MacApplicationManagedImpositionHelper.CalculateDestinationRectInCell(
                    (float)sourceSize.Width,
                    (float)sourceSize.Height,
                    placement.CellRect,
                    layoutOptions);

            using SKBitmap renderedBitmap =
                PrintPageNotMadeServiceException.Rendering(
                    stagedFile.FileNameExtension,
                    page.PageNumber,
                    () =>
                        GetRenderedPageForPrinting(
                            sourceDocument,
                            page.PageNumber,
                            pageTextCanvasObjects));

            using SKImage image =
                SKImage.FromBitmap(renderedBitmap);

            // CopyNumber is logged so repeated copies of the same page on one sheet can be told
            // apart.
            _logger.LogInformation(
                "Mac imposed logical page geometry | Document={DocumentName} | PrintType={PrintType} | SideIndex={SideIndex} | PageNumber={PageNumber} | CopyNumber={CopyNumber} | Slot={Slot} | SourceSizePoints={SourceSizePoints} | CellRectPoints={CellRect} | DestRectPoints={DestRect}",
                stagedFile.FileNameExtension,
                printType,
                sideIndex,
                page.PageNumber,
                page.CopyNumber,
                placement.SlotName,
                SizeToString(
                    new SKSize(
                        (float)sourceSize.Width,
                        (float)sourceSize.Height)),
                RectToString(placement.CellRect),
                RectToString(destinationRect));

            canvas.DrawImage(
                image,
                destinationRect);
        }

        /// <summary>
        /// GetDirectoryName gives an empty string for a bare file name and null for a root path;
        /// both skip creation, and CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private static void EnsureOutputDirectory(string outputPath)
        {
            string? outputDirectory = Path.GetDirectoryName(outputPath);

            if (!string.IsNullOrWhiteSpace(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }
        }

        /// <summary>
        /// Checks against the staged file's NumPages, not the opened document's page count: with
        /// NumPages 10, pages 0 and 11 throw while 1 and 10 pass.
        /// </summary>
        private static void ValidatePageNumber(
            StagedPDFFileModel stagedFile,
            int oneBasedPageNumber)
        {
            if (oneBasedPageNumber < 1
                ||
                oneBasedPageNumber > stagedFile.NumPages)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(oneBasedPageNumber),
                    $"Page number {oneBasedPageNumber} is outside the valid range " +
                    $"1..{stagedFile.NumPages}.");
            }
        }

        /// <summary>
        /// The format 0.## prints at most two decimals and drops trailing zeros, so 36 prints as 36
        /// and 12.5 as 12.5; the current culture picks the decimal separator.
        /// </summary>
        private static string RectToString(SKRect rect)
        {
            return
                $"L={rect.Left:0.##},T={rect.Top:0.##}," +
                $"R={rect.Right:0.##},B={rect.Bottom:0.##}," +
                $"W={rect.Width:0.##},H={rect.Height:0.##}";
        }

        private static string SizeToString(SKSize size)
        {
            return $"W={size.Width:0.##},H={size.Height:0.##}";
        }
    }
}
