/*
 * Turns a batch of files into print jobs and sends them out in one pass. Print resets every queue
 * and router, reports the expected page total and has copy labels assigned. It then walks the
 * files, optionally in reverse, and for each copy builds a staged file and hands it to the router
 * that matches the file's print type. The routers fill the queues, and only after every copy is
 * routed are the queues printed one after another, all sharing one progress report. Problems that
 * any queue records on that report surface at the end as a single
 * PrintJobEndedWithProblemServiceException.
 */
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Printing.PrintRouters;
using rallezo.Services.Settings;
using rallezo.Domain.Entities;
using rallezo.Services.Progress.Models;
using rallezo.Models;
using rallezo.Services.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.Services.Printing.PrintControllers;

public class MultiplePrinterPrintController : IPrintController
{
    /// <summary>
    /// These seven queues live as long as the controller and are reused across Print calls, which
    /// is why Print empties them first; ClearQueues and the printing block cover the same seven.
    /// </summary>
    private readonly ICopyLabelService _copyLabelService;
    private readonly ISingleSidedPrintQueue _singleSidedPrintQueue;
    private readonly IDoubleSidedLongEdgePrintQueue _doubleSidedLongEdgePrintQueue;
    private readonly IDoubleSidedShortEdgePrintQueue _doubleSidedShortEdgePrintQueue;
    private readonly IDriverManagedBookletPrintQueue _driverManagedBookletPrintQueue;
    private readonly IApplicationManagedBookletPrintQueue _applicationManagedBookletPrintQueue;
    private readonly IDriverManagedTwoUpPrintQueue _driverManagedTwoUpPrintQueue;
    private readonly IApplicationManagedTwoUpPrintQueue _applicationManagedTwoUpPrintQueue;

    /// <summary>
    /// One router per PrintType handled in SendToPrintRouter; Accordion has a router here but no
    /// queue of its own among these fields.
    /// </summary>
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
        ISettingsService settingsService,
        ICopyLabelService copyLabelService)
    {
        _copyLabelService = copyLabelService;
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
    /// Gives the total number of pages expected across all selected copies, used as the progress
    /// maximum. For example, selected files of 3 pages × 2 copies and 5 pages × 1 copy give 3*2 +
    /// 5*1 = 11. Unselected files add nothing, and a selected file with zero copies adds 0.
    /// </summary>
    private int GetProgressMax(IEnumerable<FileModel> files)
    {
        int payload = files.Where(f => f.IsSelected).Sum(f => f.PagesToPrint.Count() * f.NumCopies);
        return payload;
    }

    /// <summary>
    /// printTypeModelOverride is passed unchanged to every router and queue, but the router for
    /// each file is still chosen by that file's SelectedPrintType.
    /// </summary>
    public async Task Print(IEnumerable<FileModel> files, IProgress<PrintingProgressReportModel> progress, PrintTypeModel? printTypeModelOverride = null)
    {
        // Queues and routers keep state between calls, so both are reset before any copy is
        // routed; otherwise pages from an earlier run would be printed again.
        ClearQueues();
        StartRouterRuns();

        PrintingProgressReportModel report = new PrintingProgressReportModel();
        report.ProgressIncrement = 0;
        report.ProgressMax = GetProgressMax(files);
        report.CurrentStage = "CreatingPrintJobs";
        // This first report is sent before labelling and routing, so the caller has the maximum
        // from the start; the same report instance is later passed to every queue.
        progress.Report(report);

        // Labels are assigned for the whole batch and awaited before the loop, so every copy is
        // routed after labelling has finished.
        await _copyLabelService.AssignAsync(files);

        bool printFilesInReverseOrder = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintFilesInReverseOrder");
        bool printCopiesInReverseOrder = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintCopiesInReverseOrder");

        // Reversing changes only the order in which files are routed, and so the order their pages
        // enter each queue; the order of copies within a file is set separately below.
        IEnumerable<FileModel> orderedFiles = (printFilesInReverseOrder == false) ? files : files.Reverse();

        foreach (var file in orderedFiles)
        {
            // Unselected files and files with a copy count of zero or less are skipped and send
            // nothing to any router.
            if (file.IsSelected && file.NumCopies > 0)
            {
                if (printCopiesInReverseOrder)
                {
                    await PrintCopiesInReverseOrderAsync(file, printTypeModelOverride);
                }
                else
                {
                    await PrintCopiesAsync(file, printTypeModelOverride);
                }
            }
        }

        // Queues are printed in a fixed order, two-sided long edge first and single-sided last,
        // each awaited before the next starts. If a queue throws after a problem is already
        // recorded on the report, the filter wraps the exception together with the distinct
        // problem jobs. If no problem was recorded, the filter does not match and the original
        // exception propagates as is.
        try
        {
            await _doubleSidedLongEdgePrintQueue.PrintQueue(progress, report, printTypeModelOverride);
            await _doubleSidedShortEdgePrintQueue.PrintQueue(progress, report, printTypeModelOverride);
            await _driverManagedBookletPrintQueue.PrintQueue(progress, report, printTypeModelOverride);
            await _applicationManagedBookletPrintQueue.PrintQueue(progress, report, printTypeModelOverride);
            await _driverManagedTwoUpPrintQueue.PrintQueue(progress, report, printTypeModelOverride);
            await _applicationManagedTwoUpPrintQueue.PrintQueue(progress, report, printTypeModelOverride);
            await _singleSidedPrintQueue.PrintQueue(progress, report, printTypeModelOverride);
        }
        catch (Exception ex) when (report.JobsEndedWithProblem.Count > 0)
        {
            // At least one job ended with a problem, so we throw the exception
            throw new PrintJobEndedWithProblemServiceException(report.JobsEndedWithProblem.Distinct().ToList(), ex);
        }

        // Reached only when every queue returned normally; problems recorded along the way are
        // still raised, with duplicates removed and no inner exception.
        if (report.JobsEndedWithProblem.Count > 0)
        {
            throw new PrintJobEndedWithProblemServiceException(report.JobsEndedWithProblem.Distinct().ToList(), null);
        }
    }

    /// <summary>
    /// Gives each queue a fresh, empty Queue object instead of emptying the old one, so pages
    /// routed in an earlier call cannot reach this run.
    /// </summary>
    private void ClearQueues()
    {
        IPrintQueue[] queues = [_doubleSidedLongEdgePrintQueue,
                                  _doubleSidedShortEdgePrintQueue,
                                  _driverManagedBookletPrintQueue,
                                  _applicationManagedBookletPrintQueue,
                                  _driverManagedTwoUpPrintQueue,
                                  _applicationManagedTwoUpPrintQueue,
                                  _singleSidedPrintQueue];
        foreach (var queue in queues)
        {
            queue.Queue = new();
        }
    }

    /// <summary>
    /// Calls StartRun on all six routers once per Print call, before any
    /// RoutePagesToPrintQueuesAsync call.
    /// </summary>
    private void StartRouterRuns()
    {
        IPrintRouter[] printRouters = [_singleSidedPrintRouter,
                                          _doubleSidedLongEdgePrintRouter,
                                          _doubleSidedShortEdgePrintRouter,
                                          _bookletPrintRouter,
                                         _twoUpPrintRouter,
                                          _accordionPrintRouter];
        foreach (var pr in printRouters)
        {
            pr.StartRun();
        }
    }

    /// <summary>
    /// Routes copies in ascending order, starting from the number FirstCopyPrinted returns. If it
    /// returns 4 and the file has 3 copies, copies 4, 5 and 6 are routed in that order.
    /// </summary>
    private async Task PrintCopiesAsync(FileModel file, PrintTypeModel printTypeModelOverride = null)
    {
        int deskNumber = CopyLabelPlanner.FirstCopyPrinted(file);
        for (int copy = 1; copy <= file.NumCopies; copy++)
        {
            await SendToPrintRouter(file, deskNumber, printTypeModelOverride);
            deskNumber++;
        }
    }

    /// <summary>
    /// Counts down from the last copy number. With FirstCopyPrinted at 4 and 3 copies, the start is
    /// 4 + 3 - 1 = 6, and copies 6, 5 and 4 are routed.
    /// </summary>
    private async Task PrintCopiesInReverseOrderAsync(FileModel file, PrintTypeModel printTypeModelOverride = null)
    {
        int deskNumber = CopyLabelPlanner.FirstCopyPrinted(file) + file.NumCopies - 1;
        for (int copy = file.NumCopies; copy >= 1; copy--)
        {
            await SendToPrintRouter(file, deskNumber, printTypeModelOverride);
            deskNumber--;
        }
    }


    /// <summary>
    /// Wraps one copy of the file, with its copy number, as a staged file and awaits the matching
    /// router, so copies reach the queues strictly one after another.
    /// </summary>
    private async Task SendToPrintRouter(FileModel file, int copyNumber, PrintTypeModel printTypeModelOverride = null)
    {
        IStagedFile stagedFile = StagedFileModel.Init(file, copyNumber);

        switch (file.SelectedPrintType)
        {
            case PrintType.SingleSided:
                {
                    await _singleSidedPrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                }

                break;

            case PrintType.DoubleSidedLongEdge:
                {
                    await _doubleSidedLongEdgePrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                }

                break;

            case PrintType.DoubleSidedShortEdge:
                {
                    await _doubleSidedShortEdgePrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                }

                break;

            case PrintType.Booklet:
                {
                    await _bookletPrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                }

                break;

            case PrintType.TwoUp:
                {
                    await _twoUpPrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                }

                break;

            case PrintType.Accordion:
                {
                    await _accordionPrintRouter.RoutePagesToPrintQueuesAsync(stagedFile, printTypeModelOverride);
                }

                break;

            // Any other print type value routes nothing for this copy and raises no error.
            default:
                break;
        }
    }
}
