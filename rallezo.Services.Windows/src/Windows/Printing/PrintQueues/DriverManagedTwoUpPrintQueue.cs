/*
 * Uses the TwoUp print type and treats pages at even counter values as left pages. Example: the
 * pages at indices 0, 1 and 2 are left, not left, and left, so each sheet's first page takes the
 * left-side compensation.
 */
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Services.Pdf;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;

namespace rallezo.Services.Windows.Printing.PrintQueues;

public class DriverManagedTwoUpPrintQueue : BasePrintQueue, IDriverManagedTwoUpPrintQueue
{
    public DriverManagedTwoUpPrintQueue(ISettingsService settingsService, IWindowsPrintService printService, IPdfDrawingService pdfService, ILoggerFactory loggerFactory) : 
        base(settingsService, printService, pdfService, PrintType.TwoUp, loggerFactory)
    {
    }

    protected override bool IsLeftPage()
    {
        return _pageIndexBeingPrinted % 2 == 0;
    }
}
