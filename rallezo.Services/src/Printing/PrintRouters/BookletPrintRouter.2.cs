/*
 * Routes a staged file for booklet printing by separating foldout pages from the rest. After
 * checking that every listed foldout page number is among the pages to render, GenerateQueues
 * drains the page queue into booklet pages and foldouts. Booklet pages go to the
 * application-managed or driver-managed booklet queue according to the resolved imposition mode.
 * Foldouts go to the single-sided queue on the half-size paper configured for the file's page
 * size.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;

namespace rallezo.Services.Printing.PrintRouters
{
    public class BookletPrintRouter : BasePrintRouter
    {
        private readonly IPrintService _printService;
        private readonly IDriverManagedBookletPrintQueue _driverManagedBookletQueue;
        private readonly IApplicationManagedBookletPrintQueue _applicationManagedBookletQueue;
        private readonly ISingleSidedPrintQueue _foldOutQueue;

        public BookletPrintRouter(IPrintService printService,
            IDriverManagedBookletPrintQueue driverManagedBookletQueue,
            IApplicationManagedBookletPrintQueue applicationManagedBookletQueue,
            ISingleSidedPrintQueue foldOutQueue)
        {
            _printService = printService;
            _driverManagedBookletQueue = driverManagedBookletQueue;
            _applicationManagedBookletQueue = applicationManagedBookletQueue;
            _foldOutQueue = foldOutQueue;
        }

        public override async Task RoutePagesToPrintQueuesAsync(IStagedFile file, PrintTypeModel printTypeModelOverride = null)
        {
            var pages_to_render = file.PagesToRender;

            // FoldoutsOK reads the same queue that GenerateQueues later drains, so the check has
            // to run first; on an already drained queue any listed foldout would fail.
            if (!FoldoutsOK(pages_to_render, file.FoldoutPages))
            {
                throw new ArgumentServiceException("FoldoutPagesMustBeInPagesToPrint");
            }

            var foldouts = new Queue<RenderablePageModel>();
            var pages = new Queue<RenderablePageModel>();

            GenerateQueues(pages_to_render, file.FoldoutPages, pages, foldouts);
            await SendPagesAsync(file, pages, printTypeModelOverride);
            await SendFoldouts(file, foldouts);
        }

        /// <summary>
        /// A page counts as a foldout when its PageNumber appears in foldoutPages. Order is kept in
        /// both output queues, and with an empty foldout list every page becomes a booklet page.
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

        public async Task SendPagesAsync(IStagedFile file, Queue<RenderablePageModel> pages, PrintTypeModel printTypeModelOverride)
        {
            if (pages.Count == 0) return;

            var bookletFile = StagedFileModel.Create(file, pages);
            var impositionMode = await ResolveImpositionModeAsync(file, printTypeModelOverride);
            // Any mode other than ApplicationManaged selects the driver-managed booklet queue.
            IPrintQueue targetQueue = impositionMode == ImpositionMode.ApplicationManaged
                ? _applicationManagedBookletQueue
                : _driverManagedBookletQueue;
            targetQueue.AddToQueue(bookletFile);
        }

        public async Task SendFoldouts(IStagedFile file, Queue<RenderablePageModel> foldouts)
        {
            if (foldouts.Count > 0)
            {
                var half_size = await _printService.GetHalfSizePaper(file.PrintedPageSize.Id);
                if (half_size == null)
                {
                    throw new ArgumentServiceException("NoHalfSizePaperConfiguredForPaperSize");
                }
                // This replaces the page size on the incoming file itself. That is why
                // SendFoldouts runs after SendPagesAsync, whose imposition lookup reads
                // file.PrintedPageSize when no override is given.
                file.PrintedPageSize = half_size;
                var fold_out_file = StagedFileModel.Create(file, foldouts);
                _foldOutQueue.AddToQueue(fold_out_file);
            }
        }

        private async Task<ImpositionMode> ResolveImpositionModeAsync(IStagedFile staged_file, PrintTypeModel printTypeModelOverride)
        {
            // A caller-supplied print type takes priority; only without one are the stored
            // settings for this paper and the Booklet print type consulted.
            if (printTypeModelOverride != null)
            {
                return printTypeModelOverride.ImpositionMode;
            }

            var settings = await _printService.GetSinglePrinterModeSettings(staged_file.PrintedPageSize, PrintType.Booklet);
            return settings.ImpositionMode;
        }
    }
}
