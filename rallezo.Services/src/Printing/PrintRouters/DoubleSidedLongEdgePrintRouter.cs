/*
 * Sends a file for long-edge double-sided printing, with its foldout pages split off to the
 * single-sided queue. Foldout numbers are checked against the pages to print before the split
 * drains the file's page queue. Unlike the booklet router, foldouts keep the file's printed page
 * size and no imposition mode is looked up.
 */
using rallezo.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Printing.PrintRouters;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Printing.PrintRouters;

public class DoubleSidedLongEdgePrintRouter : BasePrintRouter
{
	private IPrintQueue _foldoutQueue;
	private IPrintQueue _doubleSidedQueue;

	public DoubleSidedLongEdgePrintRouter(IDoubleSidedLongEdgePrintQueue doubleSidedQueue, ISingleSidedPrintQueue foldOutQueue)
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
		// Page order is kept in both queues; for example, pages 1–4 with foldouts [2] give
		// double-sided 1,3,4 and foldout 2.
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
	/// Both senders skip an empty queue, so a file made only of foldouts produces no double-sided
	/// job.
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
