/*
 * Runs the shared Mac print flow for driver-managed two-up printing. It marks the queue as two-up
 * and treats even page indices as left pages.
 */
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Mac.Pdf;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;

namespace rallezo.Services.Mac.Printing.PrintQueues;

public class MacDriverManagedTwoUpPrintQueue : MacBasePrintQueue,
    IDriverManagedTwoUpPrintQueue
{
    /// <summary>
    /// Two pages share one sheet, so this queue reports itself as two-up.
    /// </summary>
    protected override bool _isTwoUp => true;

    public MacDriverManagedTwoUpPrintQueue(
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
            PrintType.TwoUp,
            loggerFactory)
    { }
    
    /// <summary>
    /// Even indices count as left pages, so index 0 is left and index 1 is right, the reverse of
    /// the booklet queue.
    /// </summary>
    protected override bool IsLeftPage()
    {
        return _pageIndexBeingPrinted % 2 == 0;
    }
}
