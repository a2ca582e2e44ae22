/*
 * Routes a whole staged file to one of two two-up queues. It uses the application-managed queue
 * when the imposition mode is ApplicationManaged and the driver-managed queue otherwise.
 */
using rallezo.Models;
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Printing.PrintRouters;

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

	public override async Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel? printTypeModelOverride = null)
	{
		// An override's mode wins; otherwise the mode for the file's paper and TwoUp is read from
		// the print service once per paper per run, through the base cache.
		var mode = printTypeModelOverride?.ImpositionMode
			?? await GetImpositionModeAsync(_printService, file.PrintedPageSize, PrintType.TwoUp);
		var targetQueue = mode == ImpositionMode.ApplicationManaged
			? _applicationManagedTwoUpPrintQueue
			: _driverManagedTwoUpPrintQueue;
		targetQueue.AddToQueue(file);
	}
}
