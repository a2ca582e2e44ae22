/*
 * Ties the shared Mac print flow to the double-sided short-edge print type and exposes it through
 * IDoubleSidedShortEdgePrintQueue. Queueing, settings, geometry and job submission are all
 * inherited unchanged.
 */
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Mac.Pdf;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;

namespace rallezo.Services.Mac.Printing.PrintQueues;

public class MacDoubleSidedShortEdgePrintQueue: MacBasePrintQueue,
    IDoubleSidedShortEdgePrintQueue
{
    /// <summary>
    /// The base uses PrintType.DoubleSidedShortEdge for the settings lookup, the PDF drawing call
    /// and log entries.
    /// </summary>
    public MacDoubleSidedShortEdgePrintQueue(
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
        PrintType.DoubleSidedShortEdge,
        loggerFactory)
    {}
}
