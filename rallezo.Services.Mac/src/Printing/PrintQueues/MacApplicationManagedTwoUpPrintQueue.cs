/*
 * Imposes pages two to a landscape side, in reading order, for right-edge-binding manual duplex.
 * Each GetSheetRenderPlan call dequeues up to two pages from the staged file, so the file's queue
 * is the only state that moves between sides and the side index is ignored. An odd page count
 * leaves only a left placement on the final side. For example, 5 pages give sides (1,2), (3,4) and
 * (5).
 */
using rallezo.Domain.Entities;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Mac.Pdf;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using SkiaSharp;
using rallezo.Services.Settings;
using Microsoft.Extensions.Logging;

namespace rallezo.Services.Mac.Printing.PrintQueues;

public class MacApplicationManagedTwoUpPrintQueue : MacApplicationManagedSheetPrintQueueBase, IApplicationManagedTwoUpPrintQueue
{
    public MacApplicationManagedTwoUpPrintQueue(
        ISettingsService settingsService, IMacPrintService printService, IMacPrintInteropService printInteropService, IMacPdfDrawingService pdfService, ILoggerFactory loggerFactory
    ) : base( settingsService, printService, printInteropService, pdfService, PrintType.TwoUp, loggerFactory )
    {
    }

    protected override MacSheetRenderPlan GetSheetRenderPlan( StagedPDFFileModel stagedFile, MacPrintSettingsModel printSettings, int sideIndex, SKRect physicalSafeRect )
    {
        // An empty queue gives an empty plan, which stops the base class loop.
        if ( stagedFile.PagesToRender.Count == 0 )
        {
            return new MacSheetRenderPlan( Array.Empty<MacSheetPagePlacement>(), false );
        }

        // The gap between the cells is twice the safe rect's left inset.
        float gutter = physicalSafeRect.Left * 2;
        ( SKRect leftCell, SKRect rightCell ) = MacApplicationManagedImpositionHelper.GetTwoUpCells( physicalSafeRect, gutter );

        List<MacSheetPagePlacement> placements = new( 2 );

        if ( stagedFile.PagesToRender.Count > 0 )
        {
            // Dequeuing changes the staged file, so these pages are used up and are not offered
            // again on later sides.
            RenderablePageModel left = stagedFile.PagesToRender.Dequeue();
            placements.Add( new MacSheetPagePlacement( left, leftCell, "Left" ) );
        }

        if ( stagedFile.PagesToRender.Count > 0 )
        {
            RenderablePageModel right = stagedFile.PagesToRender.Dequeue();
            placements.Add( new MacSheetPagePlacement( right, rightCell, "Right" ) );
        }

        // More sides follow only while pages are still queued.
        return new MacSheetRenderPlan( placements, stagedFile.PagesToRender.Count > 0 );
    }
}
