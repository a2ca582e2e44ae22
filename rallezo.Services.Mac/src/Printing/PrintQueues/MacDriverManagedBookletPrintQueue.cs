/*
 * Runs the shared Mac print flow for driver-managed booklets. It marks the queue as two-up and
 * decides from the parity of the page index whether a page is a left page.
 */
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Mac.Pdf;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;

namespace rallezo.Services.Mac.Printing.PrintQueues;

public class MacDriverManagedBookletPrintQueue : MacBasePrintQueue,
    IDriverManagedBookletPrintQueue
{
    /// <summary>
    /// Booklet output places two pages per sheet, so this queue reports itself as two-up.
    /// </summary>
    protected override bool _isTwoUp => true;

    public MacDriverManagedBookletPrintQueue(
        ISettingsService settingsService,
        IMacPrintService printService,
        IMacPrintInteropService printInteropService,
        IMacPdfDrawingService pdfService,
        ILoggerFactory loggerFactory)
        : base(
            settingsService,
            printService,
            printInteropService,
            pdfService,
            PrintType.Booklet,
            loggerFactory)
    { }

    /// <summary>
    /// Odd indices count as left pages, so index 1 is left and index 0 is right, the opposite of
    /// the driver-managed two-up queue.
    /// </summary>
    protected override bool IsLeftPage()
    {
        return _pageIndexBeingPrinted % 2 == 1;
    }
}
