/*
 * Ties the shared Mac print flow to the double-sided long-edge print type and exposes it through
 * IDoubleSidedLongEdgePrintQueue. Settings lookup, geometry and job submission all come unchanged
 * from MacBasePrintQueue.
 */
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Mac.Pdf;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;

namespace rallezo.Services.Mac.Printing.PrintQueues;

public class MacDoubleSidedLongEdgePrintQueue: MacBasePrintQueue,
    IDoubleSidedLongEdgePrintQueue
{
    /// <summary>
    /// The base uses PrintType.DoubleSidedLongEdge to select settings, draw the job PDF and label
    /// its log entries.
    /// </summary>
    public MacDoubleSidedLongEdgePrintQueue(
        ISettingsService settingsService,
        IMacPrintService printService,
        IMacPrintInteropService printInteropService,
        IMacPdfDrawingService pdfService,
        ILoggerFactory loggerFactory)
    : base(settingsService,
        printService,
        printInteropService,
        pdfService,
        PrintType.DoubleSidedLongEdge,
        loggerFactory)
    {}
}
