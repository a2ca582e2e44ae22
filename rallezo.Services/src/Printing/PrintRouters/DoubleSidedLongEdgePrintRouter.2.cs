/*
 * Routes a staged file for long-edge double-sided printing. After confirming that every foldout
 * page number is among the pages to render, GenerateQueues drains the pages into regular pages and
 * foldouts. The regular pages go as one file to the long-edge double-sided queue and the foldouts
 * as another file to the single-sided queue. Unlike the booklet router, foldouts keep the file's
 * own paper size.
 */
using rallezo.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Printing.PrintRouters
{
    public class DoubleSidedLongEdgePrintRouter : BasePrintRouter
    {
        private IPrintQueue _foldoutQueue;
        private IPrintQueue _doubleSidedQueue;

        public DoubleSidedLongEdgePrintRouter(IDoubleSidedLongEdgePrintQueue doubleSidedQueue, ISingleSidedPrintQueue foldOutQueue)
        {
            _doubleSidedQueue = doubleSidedQueue;
            _foldoutQueue = foldOutQueue;
        }

        public async override Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel printTypeModelOverride = null)
        {
            var pages_to_render = file.PagesToRender;

            // This must come before GenerateQueues, which empties the same queue this check reads.
            if (!FoldoutsOK(pages_to_render, file.FoldoutPages))
            {
                throw new ArgumentServiceException("FoldoutPagesMustBeInPagesToPrint");
            }

            var foldouts = new Queue<RenderablePageModel>();
            var pages = new Queue<RenderablePageModel>();

            GenerateQueues(pages_to_render, file.FoldoutPages, pages, foldouts);
            SendPages(file, pages);
            SendFoldouts(file, foldouts);

        }

        /// <summary>
        /// Membership is decided by PageNumber, and each output queue keeps the original order; an
        /// empty foldout list sends every page to the double-sided queue.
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

        public void SendPages(IStagedFile file, Queue<RenderablePageModel> pages)
        {
            // An empty queue creates and enqueues nothing, so a file made only of foldouts adds no
            // double-sided job.
            if (pages.Count > 0)
            {
                var pages_file = StagedFileModel.Create(file, pages);
                _doubleSidedQueue.AddToQueue(pages_file);
            }
        }

        public void SendFoldouts(IStagedFile file, Queue<RenderablePageModel> foldouts)
        {
            // Foldouts are sent at the file's existing page size; no half-size paper lookup
            // happens here.
            if (foldouts.Count > 0)
            {
                var foldout_file = StagedFileModel.Create(file, foldouts);
                _foldoutQueue.AddToQueue(foldout_file);
            }
        }
    }
}
