/*
 * Uses the Booklet print type and treats pages at odd counter values within a job as left pages.
 * Example: the pages at indices 0, 1 and 2 are not left, left, and not left, so compensation
 * alternates starting on the non-left side.
 */
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Pdf;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;

namespace rallezo.Services.Windows.Printing.PrintQueues;

public class DriverManagedBookletPrintQueue : BasePrintQueue, IDriverManagedBookletPrintQueue
{
    public DriverManagedBookletPrintQueue(ISettingsService settingsService, IWindowsPrintService printService, IPdfDrawingService pdfService, ILoggerFactory loggerFactory) : 
        base(settingsService, printService, pdfService, PrintType.Booklet, loggerFactory)
    {
    }

    protected override bool IsLeftPage()
    {
        return _pageIndexBeingPrinted % 2 == 1;
    }
}
