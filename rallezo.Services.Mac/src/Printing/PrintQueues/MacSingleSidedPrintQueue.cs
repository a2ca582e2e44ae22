/*
 * Ties the shared Mac print flow to single-sided printing and exposes it through
 * ISingleSidedPrintQueue. It keeps the base defaults, so it is not two-up and every page counts as
 * a left page.
 */
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Mac.Pdf;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;

namespace rallezo.Services.Mac.Printing.PrintQueues;

public class MacSingleSidedPrintQueue : MacBasePrintQueue,
    ISingleSidedPrintQueue
{
    /// <summary>
    /// The base uses PrintType.SingleSided to pick settings and to label the drawing call and log
    /// entries.
    /// </summary>
    public MacSingleSidedPrintQueue(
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
        PrintType.SingleSided,
        loggerFactory)
    {}
}
