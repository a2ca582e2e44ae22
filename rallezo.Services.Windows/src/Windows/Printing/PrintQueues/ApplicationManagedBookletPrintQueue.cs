using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Pdf;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Printing.Windows;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using rallezo.Services.Windows.Printing.Models;
using System.Drawing;
using System.Drawing.Printing;

namespace rallezo.Services.Windows.Printing.PrintQueues;

/// <summary>
/// Prints using our logic instead of the printer driver.
/// </summary>
public class ApplicationManagedBookletPrintQueue : ApplicationManagedSheetPrintQueueBase, IApplicationManagedBookletPrintQueue
{
    private const float GutterHi = 0f;
    private List<RenderablePageModel>? _signaturePages;
    private int _totalSides;

    public ApplicationManagedBookletPrintQueue(
        ISettingsService settingsService,
        IWindowsPrintService printService,
        IPdfDrawingService pdfService,
        ILoggerFactory loggerFactory)
        : base(settingsService, printService, pdfService, PrintType.Booklet, loggerFactory)
    {
    }

    public override async Task PrintPages(IStagedFile file, IProgress<PrintingProgressReportModel>? progress, PrintingProgressReportModel report, rallezo.Models.PrintTypeModel? printTypeModelOverride = null)
    {
        var stagedFile = file as StagedPDFFileModel
            ?? throw new InvalidOperationException("Can only print PDFs");

        // The signature is built once per job so that every side calculation indexes the same
        // padded list.
        var sourcePages = stagedFile.PagesToRender.ToList();
        _signaturePages = BuildPaddedSignature(sourcePages);
        // Each sheet has two sides and each side holds two pages, so 8 padded pages give 4 sides
        // (2 sheets).
        _totalSides = _signaturePages.Count / 2;

        try
        {
            await base.PrintPages(file, progress, report, printTypeModelOverride);
        }
        finally
        {
            // Cleared even when printing fails, so a later job on this queue cannot reuse a stale
            // signature.
            _signaturePages = null;
            _totalSides = 0;
        }
    }

    protected override void OnBeginJob(StagedPDFFileModel stagedFile, PrintSettingsModel printSettings)
    {
        // Build signature on the first page if not done yet (guards against base-class direct use).
        if (_signaturePages is null)
        {
            var sourcePages = stagedFile.PagesToRender.ToList();
            _signaturePages = BuildPaddedSignature(sourcePages);
            _totalSides = _signaturePages.Count / 2;
        }
    }

    protected override void OnEndJob()
    {
        // No per-job state to clear beyond what PrintPages handles.
    }

    protected override SheetRenderPlan GetSheetRenderPlan(
        PrintPageEventArgs e,
        StagedPDFFileModel stagedFile,
        PrintSettingsModel printSettings,
        int sideIndex,
        RectangleF logicalSheetSafeRect)
    {
        // An empty plan with hasMore false stops the print loop when the signature is missing or
        // the side is past the end.
        if (_signaturePages is null || _signaturePages.Count == 0 || sideIndex >= _totalSides)
            return new SheetRenderPlan(Array.Empty<SheetPagePlacement>(), false);

        // The gutter is twice the top hardware margin, so each half keeps a margin at the fold
        // like the outer edges.
        float gutter = e.PageSettings.PrintableArea.Top * 2;

        (RectangleF leftCell, RectangleF rightCell) = ApplicationManagedImpositionHelper.GetTwoUpCells(logicalSheetSafeRect, gutter);

        // Pass both cells to CreatePlacementsForBookletSide.
        var placements = CreatePlacementsForBookletSide(
            _signaturePages,
            sideIndex,
            leftCell,
            rightCell);

        // Asks the base loop for another side until the last one is reached.
        bool hasMore = sideIndex < _totalSides - 1;
        return new SheetRenderPlan(placements, hasMore);
    }

    /// <summary>Pads the page list to a multiple of 4 with nulls (blank pages).</summary>
    private static List<RenderablePageModel> BuildPaddedSignature(
        IReadOnlyList<RenderablePageModel> sourcePages)
    {
        var list = sourcePages.Select(p => p).ToList();
        // A folded booklet needs a multiple of 4 pages; 5 pages pad to 8 with 3 blank entries at
        // the end.
        while (list.Count % 4 != 0)
            list.Add(null!);
        return list;
    }

    /// <summary>
    /// Maps a booklet side index to the two pages that belong on that side.
    /// Example for 8 pages (sides 0..3):
    ///   side 0 (front): left=page[7], right=page[0]
    ///   side 1 (back):  left=page[1], right=page[6]
    ///   side 2 (front): left=page[5], right=page[2]
    ///   side 3 (back):  left=page[3], right=page[4]
    /// </summary>
    private static IReadOnlyList<SheetPagePlacement> CreatePlacementsForBookletSide(
        IReadOnlyList<RenderablePageModel> signaturePages,
        int sideIndex,
        RectangleF leftCell,
        RectangleF rightCell)
    {
        int pairIndex = sideIndex / 2;           // which nesting level (0 = outermost)
        bool isFrontSide = (sideIndex % 2 == 0);

        int n = signaturePages.Count;
        int frontLeftIdx = pairIndex * 2;
        // For n=8 and pairIndex 1: frontLeftIdx=2 and frontRightIdx=5, so side 2 places page[5]
        // left and page[2] right.
        int frontRightIdx = n - 1 - (pairIndex * 2);

        RenderablePageModel left, right;
        string leftTag, rightTag;

        if (isFrontSide)
        {
            // Outside of the nesting - front side.
            left = signaturePages[frontRightIdx];
            // On the outer face the later page goes on the left, so once the sheets are folded and
            // nested the pages read in order.
            right = signaturePages[frontLeftIdx];
            leftTag = "FrontLeft";
            rightTag = "FrontRight";
        }
        else
        {
            // Inside of the nesting - back side.
            left = signaturePages[frontLeftIdx + 1];
            // The back of each sheet holds the neighbours of the front pages, so the pages either
            // side of the fold follow each other in reading order.
            right = signaturePages[frontRightIdx - 1];
            leftTag = "BackLeft";
            rightTag = "BackRight";
        }

        return new[]
        {
            new SheetPagePlacement(left, leftCell, leftTag),
            new SheetPagePlacement(right, rightCell, rightTag),
        };
    }

}
