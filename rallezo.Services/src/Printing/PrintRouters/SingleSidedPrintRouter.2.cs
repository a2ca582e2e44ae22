/*
 * Sends the whole staged file, unchanged and unsplit, to the single-sided queue; foldout pages and
 * the print type override are not examined.
 */
using rallezo.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using System.Threading.Tasks;

namespace rallezo.Services.Printing.PrintRouters
{
    public class SingleSidedPrintRouter : BasePrintRouter
    {
        private IPrintQueue _singleSidedPrintQueue;

        public SingleSidedPrintRouter(ISingleSidedPrintQueue singleSidedPrintQueue)
        {
            _singleSidedPrintQueue = singleSidedPrintQueue;
        }

        public async override Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel printTypeModelOverride = null)
        {
            // Nothing is awaited, so the returned task is already complete once the file has been
            // queued.
            _singleSidedPrintQueue.AddToQueue(file);
        }
    }
}
