/*
 * Lays out a folded booklet for manual duplex, two logical pages per printed side. At job start it
 * copies the pages and pads them with null blanks to a multiple of four. For each side index it
 * then picks the outer and inner pages of the matching sheet, front or back. The base class calls
 * GetSheetRenderPlan with rising side indexes until the plan reports that no sides remain.
 * OnEndJob clears the shared page list and count.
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

public class MacApplicationManagedBookletPrintQueue( ISettingsService settingsService, IMacPrintService printService, IMacPrintInteropService printInteropService, IMacPdfDrawingService pdfService, ILoggerFactory loggerFactory ) : MacApplicationManagedSheetPrintQueueBase( settingsService, printService, printInteropService, pdfService, PrintType.Booklet, loggerFactory ), IApplicationManagedBookletPrintQueue
{
    /// <summary>
    /// Job-scoped state set in OnBeginJob and cleared in OnEndJob. Null entries stand for blank
    /// pages.
    /// </summary>
    private List<RenderablePageModel> _signaturePages = [];
    private int _totalSides;

    protected override void OnBeginJob( StagedPDFFileModel stagedFile, MacPrintSettingsModel printSettings )
    {
        List<RenderablePageModel> pages = stagedFile.PagesToRender.ToList();
        this._signaturePages = pages.Select( page => page ).ToList();

        // A folded sheet carries four pages, so for example 6 pages are padded with two nulls to
        // 8.
        while ( this._signaturePages.Count % 4 != 0 )
        {
            this._signaturePages.Add( null! );
        }

        // Two pages per side, so 8 pages give 4 sides, which is 2 sheets with a front and a back
        // each.
        this._totalSides = this._signaturePages.Count / 2;
    }

    protected override void OnEndJob()
    {
        this._signaturePages = null!;
        this._totalSides = 0;
    }

    protected override MacSheetRenderPlan GetSheetRenderPlan( StagedPDFFileModel stagedFile, MacPrintSettingsModel printSettings, int sideIndex, SKRect physicalSafeRect )
    {
        // Past the last side, or with no job state, an empty plan ends the base class loop.
        if ( this._signaturePages == null || this._signaturePages.Count == 0 || sideIndex >= this._totalSides )
        {
            return new MacSheetRenderPlan( Array.Empty<MacSheetPagePlacement>(), false );
        }

        // Manual duplex booklet uses two equal cells.
        float gutter = physicalSafeRect.Left * 2;
        ( SKRect leftCell, SKRect rightCell ) = MacApplicationManagedImpositionHelper.GetTwoUpCells( physicalSafeRect, gutter );

        // Logical side index for this sheet (0=front, 1=back, 2=next sheet front, etc.)
        int sheetIndex = sideIndex / 2;
        // Even side indexes are fronts and odd ones are backs of the same sheet, so side 3 is the
        // back of sheet 1.
        bool isFront = sideIndex % 2 == 0;

        // Worked order for n=8: sheet 0 front takes pages 7 and 0 and its back takes 1 and 6;
        // sheet 1 front takes 5 and 2 and its back takes 3 and 4.
        int n = this._signaturePages.Count;

        // Outer and inner page indices for sheet k: n - 1 - 2k and 2k
        int laterPageIndex = n - 1 - ( sheetIndex * 2 );
        int earlierPageIndex = sheetIndex * 2;

        RenderablePageModel page1;
        RenderablePageModel page2;
        string orientation1;
        string orientation2;

        if ( isFront )
        {
            page1 = this._signaturePages[ laterPageIndex ];
            page2 = this._signaturePages[ earlierPageIndex ];
            orientation1 = "FrontLeft";
            orientation2 = "FrontRight";
        }
        else
        {
            page1 = this._signaturePages[ earlierPageIndex + 1 ];
            page2 = this._signaturePages[ laterPageIndex - 1 ];
            orientation1 = "BackLeft";
            orientation2 = "BackRight";
        }

        MacSheetPagePlacement[] placements =
        [
            new( page1, leftCell, orientation1 ),
            new( page2, rightCell, orientation2 )
        ];

        // More sides follow until the last side index, totalSides - 1, is reached.
        return new MacSheetRenderPlan( placements, sideIndex < this._totalSides - 1 );
    }
}
