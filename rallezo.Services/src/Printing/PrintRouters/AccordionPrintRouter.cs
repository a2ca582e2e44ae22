/*
 * Splits an accordion-layout file into page pairs for the driver-managed two-up queue and at most
 * one leftover page. That leftover page prints single-sided on the half-size paper configured for
 * the file's paper. A setting decides whether the odd page is the first or the last. Pairs are
 * sent before the single page, and both senders check the count rules that the queue builders
 * keep.
 */
using rallezo.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;
using rallezo.Services.Exceptions;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.FileNaming.Models;

namespace rallezo.Services.Printing.PrintRouters;

public class AccordionPrintRouter : BasePrintRouter
{
	private IPrintService _printService;
	private IPrintQueue _singleSidedQueue;
	private IPrintQueue _twoUpPrintQueue;
	private readonly ISettingsService _settingsService;

	public AccordionPrintRouter(IPrintService printService, IDriverManagedTwoUpPrintQueue twoUpPrintQueue, ISingleSidedPrintQueue singleSidedQueue, ISettingsService settingsService)
	{
		_printService = printService;
		_singleSidedQueue = singleSidedQueue;
		_twoUpPrintQueue = twoUpPrintQueue;
		_settingsService = settingsService;
	}

	public override async Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel? printTypeModelOverride = null)
	{
		var pagesToRender = file.PagesToRender;
		var singles = new Queue<RenderablePageModel>();
		var twoUps = new Queue<RenderablePageModel>();
		var singleFirstPageAccordion = await _settingsService.ReadSettingAsync<bool>(
			"PrintSettings.SingleFirstPageAccordion");
		GenerateQueues(pagesToRender: pagesToRender, twoUps: twoUps, singles: singles, singleFirstPageAccordion: singleFirstPageAccordion);

		SendTwoUps(file, twoUps);
		await SendSingles(file, singles);
	}

	/// <summary>
	/// Drains pagesToRender, so it is empty afterwards. With pages 1–5, single-first gives single 1
	/// and pairs 2-3, 4-5, and single-last gives pairs 1-2, 3-4 and single 5. An even count gives
	/// pairs only.
	/// </summary>
	public void GenerateQueues(Queue<RenderablePageModel> pagesToRender, Queue<RenderablePageModel> twoUps, Queue<RenderablePageModel> singles,
		bool singleFirstPageAccordion)
	{
		if (singleFirstPageAccordion)
		{
			GenerateQueuesSingleFirst(pagesToRender, twoUps, singles);
		}
		else
		{
			GenerateQueuesSingleLast(pagesToRender, twoUps, singles);
		}
	}

	private void GenerateQueuesSingleFirst(Queue<RenderablePageModel> pagesToRender, Queue<RenderablePageModel> twoUps, Queue<RenderablePageModel> singles)
	{
		var isFirst = true;
		// Parity is read before the loop drains the queue. With an odd count only the first page
		// goes alone and the rest pair off evenly, so the second Dequeue never finds the queue
		// empty.
		var isOdd = pagesToRender.Count.IsOdd();
		while (pagesToRender.Count > 0)
		{
			var page = pagesToRender.Dequeue();
			if (isOdd && isFirst)
			{
				singles.Enqueue(page);
			}
			else
			{
				twoUps.Enqueue(page);
				twoUps.Enqueue(pagesToRender.Dequeue());
			}
			isFirst = false;
		}
	}

	private void GenerateQueuesSingleLast(Queue<RenderablePageModel> pagesToRender, Queue<RenderablePageModel> twoUps, Queue<RenderablePageModel> singles)
	{
		while (pagesToRender.Count > 0)
		{
			var page = pagesToRender.Dequeue();
			// A page with nothing after it is the odd last page and goes to singles.
			if (pagesToRender.Count > 0)
			{
				twoUps.Enqueue(page);
				twoUps.Enqueue(pagesToRender.Dequeue());
			}
			else
			{
				singles.Enqueue(page);
			}
		}
	}

	public void SendTwoUps(IStagedFile file, Queue<RenderablePageModel> twoUps)
	{
		// Guards the even count the queue builders always produce; an empty queue sends nothing.
		if (twoUps.Count.IsOdd())
		{
			throw new ArgumentServiceException("TwoUpsMustContainEvenNumberOfPages");
		}
		if (twoUps.Count > 0)
		{
			var twoUpsFile = StagedFileModel.Create(file, twoUps);
			_twoUpPrintQueue.AddToQueue(twoUpsFile);
		}
	}

	public async Task SendSingles(IStagedFile file, Queue<RenderablePageModel> singles)
	{
		// The builders leave at most one leftover page, so a larger count is rejected before
		// anything is looked up.
		if (singles.Count > 1)
		{
			throw new ArgumentException("SinglesQueueMustNotContainMoreThanOnePageForAccordion");
		}
		if (singles.Count > 0)
		{
			// The leftover page goes on the half-size paper for the file's paper size; a missing
			// one throws after the pairs were already queued.
			var halfSize = await _printService.GetHalfSizePaper(file.PrintedPageSize.Id);
			if (halfSize == null) { throw new ArgumentServiceException("NoHalfSizePaperConfiguredForPaperSize"); }
			var singleFile = StagedFileModel.Create(file, singles);
			singleFile.PrintedPageSize = halfSize;
			_singleSidedQueue.AddToQueue(singleFile);
		}
	}
}
