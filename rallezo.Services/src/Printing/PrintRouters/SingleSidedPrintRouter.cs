/*
 * Routes a whole staged file, foldouts included, unchanged to the single-sided queue; the
 * imposition override is ignored and no pages are split or moved to other paper.
 */
using rallezo.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;

namespace rallezo.Services.Printing.PrintRouters;

public class SingleSidedPrintRouter : BasePrintRouter
{
	private IPrintQueue _singleSidedPrintQueue;

	public SingleSidedPrintRouter(ISingleSidedPrintQueue singleSidedPrintQueue)
	{
		_singleSidedPrintQueue = singleSidedPrintQueue;
	}

	public override async Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel? printTypeModelOverride = null)
	{
		_singleSidedPrintQueue.AddToQueue(file);
	}
}
