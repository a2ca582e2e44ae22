/*
 * Prints a set of files in two passes. First, each selected file with copies is split into
 * numbered copies, and each copy is staged and handed to the router for its print type. Then every
 * queue is told to print in a fixed order, and all queues share one progress report. Two settings
 * choose whether files and copies are walked backwards. An optional print-type override is passed
 * unchanged to every router and queue.
 */
using rallezo.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Printing.PrintRouters;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.Services.Printing.PrintControllers;

public class MultiplePrinterPrintController : IPrintController
{
    /// <summary>
    /// The queues are only flushed here; Print calls each one once, after all routing is done.
    /// </summary>
    private readonly ISingleSidedPrintQueue _singleSidedPrintQueue;
    private readonly IDoubleSidedLongEdgePrintQueue _doubleSidedLongEdgePrintQueue;
    private readonly IDoubleSidedShortEdgePrintQueue _doubleSidedShortEdgePrintQueue;
    private readonly IDriverManagedBookletPrintQueue _driverManagedBookletPrintQueue;
    private readonly IApplicationManagedBookletPrintQueue _applicationManagedBookletPrintQueue;
    private readonly IDriverManagedTwoUpPrintQueue _driverManagedTwoUpPrintQueue;
    private readonly IApplicationManagedTwoUpPrintQueue _applicationManagedTwoUpPrintQueue;

    private readonly SingleSidedPrintRouter _singleSidedPrintRouter;
    private readonly DoubleSidedLongEdgePrintRouter _doubleSidedLongEdgePrintRouter;
    private readonly DoubleSidedShortEdgePrintRouter _doubleSidedShortEdgePrintRouter;
    private readonly BookletPrintRouter _bookletPrintRouter;
    private readonly AccordionPrintRouter _accordionPrintRouter;
    private readonly TwoUpPrintRouter _twoUpPrintRouter;
    private readonly ISettingsService _settingsService;

    public MultiplePrinterPrintController(
        ISingleSidedPrintQueue singleSidedPrintQueue, 
        IDoubleSidedLongEdgePrintQueue doubleSidedLongEdgePrintQueue,
        IDoubleSidedShortEdgePrintQueue doubleSidedShortEdgePrintQueue,
        IDriverManagedBookletPrintQueue driverManagedBookletPrintQueue,
        IApplicationManagedBookletPrintQueue applicationManagedBookletPrintQueue,
        IDriverManagedTwoUpPrintQueue driverManagedTwoUpPrintQueue,
        IApplicationManagedTwoUpPrintQueue applicationManagedTwoUpPrintQueue,
        SingleSidedPrintRouter singleSidedPrintRouter,
        DoubleSidedLongEdgePrintRouter doubleSidedLongEdgePrintRouter,
        DoubleSidedShortEdgePrintRouter doubleSidedShortEdgePrintRouter,
        BookletPrintRouter bookletPrintRouter,
        AccordionPrintRouter accordionPrintRouter,
        TwoUpPrintRouter twoUpPrintRouter,
        ISettingsService settingsService)
    {
        _singleSidedPrintQueue = singleSidedPrintQueue;
        _driverManagedTwoUpPrintQueue = driverManagedTwoUpPrintQueue;
        _applicationManagedTwoUpPrintQueue = applicationManagedTwoUpPrintQueue;
        _doubleSidedLongEdgePrintQueue = doubleSidedLongEdgePrintQueue;
        _doubleSidedShortEdgePrintQueue = doubleSidedShortEdgePrintQueue;
        _driverManagedBookletPrintQueue = driverManagedBookletPrintQueue;
        _applicationManagedBookletPrintQueue = applicationManagedBookletPrintQueue;


        _singleSidedPrintRouter = singleSidedPrintRouter;
        _doubleSidedLongEdgePrintRouter = doubleSidedLongEdgePrintRouter;
        _doubleSidedShortEdgePrintRouter = doubleSidedShortEdgePrintRouter;
        _bookletPrintRouter = bookletPrintRouter;
        _twoUpPrintRouter = twoUpPrintRouter;
        _accordionPrintRouter = accordionPrintRouter;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Counts pages over selected files, times copies: 3 pages at 2 copies plus 5 pages at 1 copy
    /// gives 11. A selected file with zero copies adds nothing.
    /// </summary>
    private int GetProgressMax(IEnumerable<FileModel> files) => files.Where(f => f.IsSelected).Sum(f => f.PagesToPrint.Count() * f.NumCopies);

    public async Task Print(IEnumerable<FileModel> files, 
        IProgress<PrintingProgressReportModel> progress,
        PrintTypeModel? printTypeModelOverride = null)
    {
        // One report object is created here and passed to every queue, so each queue sees the same
        // instance.
        var report = new PrintingProgressReportModel();
        report.ProgressIncrement = 0;
        report.ProgressMax = GetProgressMax(files);
        report.CurrentStage = "CreatingPrintJobs";
        progress.Report(report);

        // Both orderings are read once per Print call, before any file is routed.
        bool printFilesInReverseOrder = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintFilesInReverseOrder");
        bool printCopiesInReverseOrder = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintCopiesInReverseOrder");
        // Reversing changes only the order in which files are routed; the queue order below stays
        // the same.
        var orderedFiles = printFilesInReverseOrder ? files.Reverse() : files;
        foreach (FileModel file in orderedFiles)
        {
            // Unselected files and files with a zero or negative copy count are skipped.
            if (file.IsSelected && file.NumCopies > 0)
            {
                if (printCopiesInReverseOrder)
                {
                    // Reverse copy order only changes the routing order within one file; files
                    // still follow the file order chosen above.
                    await PrintCopiesInReverseOrderAsync(file, printTypeModelOverride);
                }
                else
                {
                    await PrintCopiesAsync(file, printTypeModelOverride);
                }
            }
        }

        // Flushing starts only after every file has been routed and runs in this order, with the
        // single-sided queue last; changing the order changes which queue prints first.
        await _doubleSidedLongEdgePrintQueue.PrintQueue(progress, report, printTypeModelOverride);
        await _doubleSidedShortEdgePrintQueue.PrintQueue(progress, report, printTypeModelOverride);
        await _driverManagedBookletPrintQueue.PrintQueue(progress, report, printTypeModelOverride);
        await _applicationManagedBookletPrintQueue.PrintQueue(progress, report, printTypeModelOverride);
        await _driverManagedTwoUpPrintQueue.PrintQueue(progress, report, printTypeModelOverride);
        await _applicationManagedTwoUpPrintQueue.PrintQueue(progress, report, printTypeModelOverride);
        await _singleSidedPrintQueue.PrintQueue(progress, report, printTypeModelOverride);
    }

    /// <summary>
    /// Copy numbers run upward from FirstDeskNumber: a first desk of 5 with 3 copies routes copies
    /// 5, 6 and 7, each awaited before the next.
    /// </summary>
    private async Task PrintCopiesAsync(FileModel file, PrintTypeModel? printTypeModelOverride = null)
    {
        int deskNumber = file.FirstDeskNumber;
        for (int i = 1; i <= file.NumCopies; i++)
        {
            await SendToPrintRouter(file, deskNumber, printTypeModelOverride);
            deskNumber++;
        }
    }

    /// <summary>
    /// Starts at the last desk number and counts down: a first desk of 5 with 3 copies routes 7, 6,
    /// then 5.
    /// </summary>
    private async Task PrintCopiesInReverseOrderAsync(FileModel file, PrintTypeModel? printTypeModelOverride = null)
    {
        int deskNumber = file.FirstDeskNumber + file.NumCopies - 1;
        for (int i = file.NumCopies; i >= 1; i--)
        {
            await SendToPrintRouter(file, deskNumber, printTypeModelOverride);
            deskNumber--;
        }
    }

    /// <summary>
    /// Stages one copy of the file under the given desk number and routes it by the file's own
    /// print type; the override is only passed through and is not used to pick the router.
    /// </summary>
    private async Task SendToPrintRouter(FileModel file, int copyNumber, PrintTypeModel? printTypeModelOverride = null)
    {
        IStagedFile stagedFile = StagedFileModel.Init(file, copyNumber);
        switch (file.SelectedPrintType)
        {
            case Domain.Entities.PrintType.Single:
                await _singleSidedPrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                break;
            case Domain.Entities.PrintType.DoubleLong:
                await _doubleSidedLongEdgePrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                break;
            case Domain.Entities.PrintType.DoubleShort:
                await _doubleSidedShortEdgePrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                break;
            case Domain.Entities.PrintType.Booklet:
                await _bookletPrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                break;
            case Domain.Entities.PrintType.TwoUp:
                await _twoUpPrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                break;
            case Domain.Entities.PrintType.Accordion:
                await _accordionPrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                break;
            // Any print type without a case here is skipped without error.
            default:
                break;
        }
    }
}
