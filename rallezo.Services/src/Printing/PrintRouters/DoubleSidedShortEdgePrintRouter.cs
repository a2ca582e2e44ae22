/*
 * Sends a file for short-edge double-sided printing and moves its foldout pages to the
 * single-sided queue. Foldout numbers are validated first, since the split empties the file's page
 * queue. Foldouts keep the file's printed page size here, and no imposition mode or half-size
 * paper is looked up.
 */
using rallezo.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Printing.PrintRouters;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Printing.PrintRouters;

public class DoubleSidedShortEdgePrintRouter : BasePrintRouter
{
	private IPrintQueue _foldoutQueue;
	private IPrintQueue _doubleSidedQueue;

	public DoubleSidedShortEdgePrintRouter(IDoubleSidedShortEdgePrintQueue doubleSidedQueue, ISingleSidedPrintQueue foldOutQueue)
	{
		_doubleSidedQueue = doubleSidedQueue;
		_foldoutQueue = foldOutQueue;
	}

	public override async Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel? printTypeModelOverride = null)
	{
		var pagesToRender = file.PagesToRender;
		var foldouts = new Queue<RenderablePageModel>();
		var pages = new Queue<RenderablePageModel>();
		if (!FoldoutsOK(pagesToRender: pagesToRender, foldouts: file.FoldoutPages))
		{
			throw new ArgumentServiceException("FoldoutPagesMustBeInPagesToPrint");
		}
		// Order within each queue follows the source; for example, pages 1–5 with foldouts [4,5]
		// give double-sided 1,2,3 and foldouts 4,5.
		GenerateQueues(pagesToRender: pagesToRender, foldoutPages: file.FoldoutPages, pages: pages, foldouts: foldouts);
		SendPages(file, pages);
		SendFoldouts(file, foldouts);
	}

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

	/// <summary>
	/// Empty queues are skipped by both senders, so an all-foldout file sends nothing double-sided.
	/// </summary>
	public void SendPages(IStagedFile file, Queue<RenderablePageModel> pages)
	{
		if (pages.Count > 0)
		{
			var doubleSidedFile = StagedFileModel.Create(file, pages);
			_doubleSidedQueue.AddToQueue(doubleSidedFile);
		}
	}

	public void SendFoldouts(IStagedFile file, Queue<RenderablePageModel> foldouts)
	{
		if (foldouts.Count > 0)
		{
			var foldoutFile = StagedFileModel.Create(file, foldouts);
			_foldoutQueue.AddToQueue(foldoutFile);
		}
	}
}
