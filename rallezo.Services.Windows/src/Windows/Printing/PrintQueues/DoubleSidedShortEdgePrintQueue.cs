/*
 * Fixes the print type to DoubleSidedShortEdge and keeps the base behaviour, so every page counts
 * as a left page when compensation applies. The print type selects the saved settings and the
 * layout rules.
 */
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Pdf;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;

namespace rallezo.Services.Windows.Printing.PrintQueues;

public class DoubleSidedShortEdgePrintQueue : BasePrintQueue, IDoubleSidedShortEdgePrintQueue
{
    public DoubleSidedShortEdgePrintQueue(
        ISettingsService settingsService,
        IWindowsPrintService printService,
        IPdfDrawingService pdfService,
        ILoggerFactory loggerFactory) :
        base(settingsService, printService, pdfService, PrintType.DoubleSidedShortEdge, loggerFactory)
    {
    }
}
