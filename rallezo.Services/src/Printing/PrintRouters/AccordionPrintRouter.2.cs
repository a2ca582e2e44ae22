/*
 * Splits a staged file's pages for accordion printing: consecutive pairs go as one file to the
 * driver-managed two-up queue, and at most one unpaired page goes alone, on half-size paper, to
 * the single-sided queue. A setting read in RoutePagesToPrintQueuesAsync decides whether the
 * unpaired page is the first or the last one. GenerateQueues drains the page queue into the two
 * output queues. SendTwoUps and then SendSingles build and enqueue the derived files, so the
 * two-up part is queued before the half-size paper is looked up.
 */
using rallezo.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Settings;
using System.Collections.Generic;
using System.Threading.Tasks;
using rallezo.Infrastructure.Extensions;


namespace rallezo.Services.Printing.PrintRouters
{
    public class AccordionPrintRouter : BasePrintRouter
    {
        private IPrintService _printService;
        private IPrintQueue _singleSidedQueue;
        private IPrintQueue _twoUpPrintQueue;
        private ISettingsService _settingsService;

        public AccordionPrintRouter(IPrintService printService, IDriverManagedTwoUpPrintQueue twoUpPrintQueue, ISingleSidedPrintQueue singleSidedQueue,
            ISettingsService settingsService)
        {
            _printService = printService;
            _singleSidedQueue = singleSidedQueue;
            _twoUpPrintQueue = twoUpPrintQueue;
            _settingsService = settingsService;
        }

        public async override Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel printTypeModelOverride = null)
        {
            var pages_to_render = file.PagesToRender;
            var singles = new Queue<RenderablePageModel>();
            var two_ups = new Queue<RenderablePageModel>();

            var single_first_page_accordion = await _settingsService.ReadSettingAsync<bool>("PrintSettings.SingleFirstPageAccordion");
            GenerateQueues(pages_to_render, two_ups, singles, single_first_page_accordion);
            SendTwoUps(file, two_ups);
            await SendSingles(file, singles);

        }

        /// <summary>
        /// Pages keep their original order within each output queue. With 5 pages, single-first
        /// gives single 1 and pairs (2,3),(4,5), while single-last gives pairs (1,2),(3,4) and
        /// single 5. With 4 pages, both give two pairs and no single, and with 0 pages both output
        /// queues stay empty.
        /// </summary>
        public void GenerateQueues(Queue<RenderablePageModel> pagesToRender, Queue<RenderablePageModel> twoUps, Queue<RenderablePageModel> singles, bool singleFirstPageAccordion)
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

        private void GenerateQueuesSingleFirst(Queue<RenderablePageModel> pages_to_render, Queue<RenderablePageModel> two_ups, Queue<RenderablePageModel> singles)
        {
            var firstIteration = true;
            // Parity is taken once, before any page is removed, so only the very first dequeued
            // page can become the single, and only when the starting count is odd; every later
            // pass takes two pages.
            var isOdd = pages_to_render.Count.IsOdd();
            while (pages_to_render.Count > 0)
            {
                var page = pages_to_render.Dequeue();
                if (isOdd && firstIteration)
                {
                    singles.Enqueue(page);
                }
                else
                {
                    two_ups.Enqueue(page);
                    two_ups.Enqueue(pages_to_render.Dequeue());
                }
                firstIteration = false;
            }
        }

        private void GenerateQueuesSingleLast(Queue<RenderablePageModel> pages_to_render, Queue<RenderablePageModel> two_ups, Queue<RenderablePageModel> singles)
        {
            while (pages_to_render.Count > 0)
            {
                var page = pages_to_render.Dequeue();
                // Checked after the dequeue, so the page is paired only when another page is still
                // waiting behind it; a lone final page goes to singles.
                if (pages_to_render.Count > 0)
                {
                    two_ups.Enqueue(page);
                    two_ups.Enqueue(pages_to_render.Dequeue());
                }
                else
                {
                    singles.Enqueue(page);
                }
            }
        }

        public void SendTwoUps(IStagedFile file, Queue<RenderablePageModel> twoUps)
        {
            // GenerateQueues only ever yields whole pairs, so this guard rejects just queues built
            // by other callers. An empty queue passes and enqueues nothing.
            if (twoUps.Count.IsOdd())
            {
                throw new ArgumentServiceException("TwoUpsMustContainEvenNumberOfPages");
            }
            if (twoUps.Count > 0)
            {
                var two_up_file = StagedFileModel.Create(file, twoUps);
                _twoUpPrintQueue.AddToQueue(two_up_file);
            }
        }

        public async Task SendSingles(IStagedFile file, Queue<RenderablePageModel> singles)
        {
            // At most one page may print alone. This guard throws System.ArgumentException, unlike
            // the ArgumentServiceException used by the other checks.
            if (singles.Count > 1)
            {
                throw new System.ArgumentException("SinglesQueueMustNotContainMoreThanOnePageForAccordion");
            }
            if (singles.Count > 0)
            {
                var half_size = await _printService.GetHalfSizePaper(file.PrintedPageSize.Id);
                if (half_size == null)
                {
                    throw new ArgumentServiceException("NoHalfSizePaperConfiguredForPaperSize");
                }
                var single_file = StagedFileModel.Create(file, singles);
                // The half-size paper is assigned to the derived single file rather than to the
                // incoming file.
                single_file.PrintedPageSize = half_size;
                _singleSidedQueue.AddToQueue(single_file);
            }
        }
    }
}
