/*
 * Sends the whole staged file to one of two two-up queues. It chooses application-managed or
 * driver-managed imposition from a print type override, or from the stored settings for the file's
 * paper.
 */
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using System.Threading.Tasks;




namespace rallezo.Services.Printing.PrintRouters
{
    public class TwoUpPrintRouter : BasePrintRouter
    {
        private IPrintQueue _driverManagedTwoUpPrintQueue;
        private IPrintQueue _applicationManagedTwoUpPrintQueue;
        private readonly IPrintService _printService;
        public TwoUpPrintRouter(IDriverManagedTwoUpPrintQueue drivermanagedTwoUpPrintQueue, IApplicationManagedTwoUpPrintQueue applicationManagedTwoUpPrintQueue,
            IPrintService printService)
        {
            _driverManagedTwoUpPrintQueue = drivermanagedTwoUpPrintQueue;
            _applicationManagedTwoUpPrintQueue = applicationManagedTwoUpPrintQueue;
            _printService = printService;
        }

        public override async Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel printTypeModelOverride = null)
        {
            var paperModel = file.PrintedPageSize;
            // The stored settings for this paper and the TwoUp print type are fetched only when
            // the override yields no mode, such as when no override is passed.
            var mode = printTypeModelOverride?.ImpositionMode
                ?? (await _printService.GetSinglePrinterModeSettings(paperModel, PrintType.TwoUp)).ImpositionMode;
            // Every mode other than ApplicationManaged goes to the driver-managed queue.
            IPrintQueue targetQueue = mode == ImpositionMode.ApplicationManaged
                ? _applicationManagedTwoUpPrintQueue
                : _driverManagedTwoUpPrintQueue;
            targetQueue.AddToQueue(file);
        }
    }
}
