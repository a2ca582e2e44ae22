/*
 * Routes a staged file for short-edge double-sided printing. It checks that every listed foldout
 * page number is among the pages to render, and then drains the pages into regular pages and
 * foldouts. Regular pages go as one file to the short-edge double-sided queue, and foldouts go as
 * a separate file, at the file's own paper size, to the single-sided queue.
 */
using rallezo.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace rallezo.Services.Printing.PrintRouters
{
    public class DoubleSidedShortEdgePrintRouter : BasePrintRouter
    {
        private IPrintQueue _foldoutQueue;
        private IPrintQueue _doubleSidedQueue;

        public DoubleSidedShortEdgePrintRouter(IDoubleSidedShortEdgePrintQueue doubleSidedQueue, ISingleSidedPrintQueue foldOutQueue)
        {
            _doubleSidedQueue = doubleSidedQueue;
            _foldoutQueue = foldOutQueue;
        }

        public async override Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel printTypeModelOverride = null)
        {
            var pages_to_render = file.PagesToRender;

            // This runs before GenerateQueues because that method dequeues every page from the
            // same queue this check inspects.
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
        /// Pages whose PageNumber is listed in foldoutPages become foldouts and the rest stay
        /// regular, both in their original order; an empty list leaves every page regular.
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
            // When every page is a foldout this queue is empty, and no double-sided file is
            // created.
            if (pages.Count > 0)
            {
                var pages_file = StagedFileModel.Create(file, pages);
                _doubleSidedQueue.AddToQueue(pages_file);
            }
        }

        public void SendFoldouts(IStagedFile file, Queue<RenderablePageModel> foldouts)
        {
            // With no foldouts nothing reaches the single-sided queue.
            if (foldouts.Count > 0)
            {
                var foldout_file = StagedFileModel.Create(file, foldouts);
                _foldoutQueue.AddToQueue(foldout_file);
            }
        }
    }
}
