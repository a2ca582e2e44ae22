/*
 * Splits a booklet file into foldout pages and regular pages. Regular pages go to the
 * application-managed or driver-managed booklet queue, chosen by the override's imposition mode or
 * else by the cached mode for the file's paper. Foldouts go to the single-sided queue on half-size
 * paper. Validation must run before GenerateQueues, because splitting drains the file's own page
 * queue.
 */
using rallezo.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Printing.PrintRouters;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Printing.PrintRouters;

public class BookletPrintRouter : BasePrintRouter
{
	private readonly IPrintService _printService;
	private readonly IDriverManagedBookletPrintQueue _driverManagedBookletQueue;
	private readonly IApplicationManagedBookletPrintQueue _applicationManagedBookletQueue;
	private readonly ISingleSidedPrintQueue _foldOutQueue;

	public BookletPrintRouter(
		IPrintService printService,
		IDriverManagedBookletPrintQueue driverManagedBookletQueue,
		IApplicationManagedBookletPrintQueue applicationManagedBookletQueue,
		ISingleSidedPrintQueue foldOutQueue)
	{
		_printService = printService;
		_driverManagedBookletQueue = driverManagedBookletQueue;
		_applicationManagedBookletQueue = applicationManagedBookletQueue;
		_foldOutQueue = foldOutQueue;
	}

	public override async Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel? printTypeModelOverride = null)
	{
		var pagesToRender = file.PagesToRender;
		var foldouts = new Queue<RenderablePageModel>();
		var pages = new Queue<RenderablePageModel>();
		// Rejects foldout numbers absent from the pages to print, before any page is moved or
		// queued.
		if (!FoldoutsOK(pagesToRender: pagesToRender, foldouts: file.FoldoutPages))
		{
			throw new ArgumentServiceException("FoldoutPagesMustBeInPagesToPrint");
		}
		GenerateQueues(pagesToRender: pagesToRender, foldoutPages: file.FoldoutPages, pages: pages, foldouts: foldouts);
		await SendPagesAsync(file, pages, printTypeModelOverride);
		await SendFoldouts(file, foldouts);
	}

	/// <summary>
	/// Keeps page order within each queue; for example, pages 1–6 with foldouts [3] give pages
	/// 1,2,4,5,6 and foldout 3.
	/// </summary>
	public void GenerateQueues(Queue<RenderablePageModel> pagesToRender, List<int> foldoutPages, Queue<RenderablePageModel> pages, Queue<RenderablePageModel> foldouts)
	{
		while (pagesToRender.Count > 0)
		{
			var page = pagesToRender.Dequeue();
			if (foldoutPages.Contains(page.PageNumber))
			{
				foldouts.Enqueue(page);
			}
			else
			{
				pages.Enqueue(page);
			}
		}
	}

	public async Task SendPagesAsync(IStagedFile file, Queue<RenderablePageModel> pages, PrintTypeModel? printTypeModelOverride)
	{
		// A file made only of foldouts sends no booklet.
		if (pages.Count == 0)
		{
			return;
		}

		var bookletFile = StagedFileModel.Create(file, pages);
		var impositionMode = await ResolveImpositionModeAsync(file, printTypeModelOverride);
		// Any mode other than ApplicationManaged goes to the driver-managed queue.
		IPrintQueue targetQueue = impositionMode == ImpositionMode.ApplicationManaged
			? _applicationManagedBookletQueue
			: _driverManagedBookletQueue;
		targetQueue.AddToQueue(bookletFile);
	}

	public async Task SendFoldouts(IStagedFile file, Queue<RenderablePageModel> foldouts)
	{
		if (foldouts.Count > 0)
		{
			// Runs after the booklet pages are queued, so a missing half-size paper throws only
			// after they were added.
			var halfSize = await _printService.GetHalfSizePaper(file.PrintedPageSize.Id);
			if (halfSize == null) { throw new ArgumentServiceException("NoHalfSizePaperConfiguredForPaperSize"); }
			var foldoutFile = StagedFileModel.Create(file, foldouts);
			foldoutFile.PrintedPageSize = halfSize;
			_foldOutQueue.AddToQueue(foldoutFile);
		}
	}

	private async Task<ImpositionMode> ResolveImpositionModeAsync(IStagedFile file, PrintTypeModel? printTypeModelOverride)
	{
		// An override skips the per-run cache and does not fill it.
		if (printTypeModelOverride != null)
		{
			return printTypeModelOverride.ImpositionMode;
		}

		return await GetImpositionModeAsync(_printService, file.PrintedPageSize, PrintType.Booklet);
	}
}
