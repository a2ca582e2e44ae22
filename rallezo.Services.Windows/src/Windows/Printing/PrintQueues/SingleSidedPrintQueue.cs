using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Pdf;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;

namespace rallezo.Services.Windows.Printing.PrintQueues;

/// <summary>
/// Plain one-sided printing. Every page counts as a left page through the base default, and the
/// layout uses PrintType.SingleSided.
/// </summary>
public class SingleSidedPrintQueue : BasePrintQueue, ISingleSidedPrintQueue
{
    public SingleSidedPrintQueue(
        ISettingsService settingsService,
        IWindowsPrintService printService,
        IPdfDrawingService pdfService,
        ILoggerFactory loggerFactory) :
        base(settingsService, printService, pdfService, PrintType.SingleSided, loggerFactory)
    {
    }
}
