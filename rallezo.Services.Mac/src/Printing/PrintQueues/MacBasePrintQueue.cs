/*
 * Prints staged PDF files by taking them off a shared queue one at a time and sending each one to
 * the printer as a single temporary PDF job. PrintPages first empties the file's page queue into a
 * list of page numbers and reports progress once. It then resolves settings, gets the preset's
 * page geometry from the interop service and works out three rectangles from it. Next it logs that
 * geometry, has the PDF service write the job to a temp file and submits it. Failures are logged
 * and rethrown, and the finally block tries to delete the temp file whatever the outcome.
 * Subclasses change only the PrintType and the two-up and left-page overrides.
 */
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.Mac.Pdf;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using ReactiveUI;
using SkiaSharp;

namespace rallezo.Services.Mac.Printing.PrintQueues;

public class MacBasePrintQueue : ReactiveObject, IPrintQueue
{
    protected readonly IMacPrintService _printService;
    protected readonly IMacPrintInteropService _printInteropService;
    protected readonly ISettingsService _settingsService;
    protected readonly IMacPdfDrawingService _pdfService;
    protected readonly ILogger _logger;
    
    /// <summary>
    /// RaiseAndSetIfChanged notifies only when the Queue reference is replaced; Enqueue and Dequeue
    /// on the existing queue raise no change notification.
    /// </summary>
    private Queue<IStagedFile> _queue;
    public Queue<IStagedFile> Queue
    {
        get => _queue;
        set => this.RaiseAndSetIfChanged(ref _queue, value);
    }
    public PrintType PrintType { get; }
    /// <summary>
    /// The base default is false; the driver-managed two-up and booklet queues override it to true.
    /// </summary>
    protected virtual bool _isTwoUp => false;
    /// <summary>
    /// Starts at 0 and is read by the IsLeftPage overrides, which decide left or right from its
    /// parity.
    /// </summary>
    protected int _pageIndexBeingPrinted = 0;

    public MacBasePrintQueue(ISettingsService settingsService,
        IMacPrintService printService,
        IMacPrintInteropService printInteropService,
        IMacPdfDrawingService pdfService,
        PrintType printType,
        ILoggerFactory loggerFactory)
    {
        _settingsService = settingsService;
        _printService = printService;
        _printInteropService = printInteropService;
        _pdfService = pdfService;

        _queue = new Queue<IStagedFile>();

        PrintType = printType;
        // A fixed category name is used, so every queue subclass logs under the same category
        // rather than under its own type name.
        _logger = loggerFactory.CreateLogger("Printing.Diagnostics");
    }

    /// <summary>
    /// The base treats every page as a left page; only the driver-managed subclasses vary this by
    /// page index.
    /// </summary>
    protected virtual bool IsLeftPage()
    {
        return true;
    }

    public virtual void AddToQueue(IStagedFile file)
    {
        Queue.Enqueue(file);
    }

    public virtual async Task PrintQueue(
        IProgress<PrintingProgressReportModel> progress,
        PrintingProgressReportModel report,
        PrintTypeModel? printTypeModelOverride)
    {
        // Files are awaited one after another, so only one print job runs at a time; if a file
        // throws, the loop stops and the remaining files stay in the queue.
        while (Queue.Count > 0)
        {
            IStagedFile file = Queue.Dequeue();
            
            await PrintPages(file, progress, report, printTypeModelOverride);
        }
    }

    public virtual async Task PrintPages(
        IStagedFile file,
        IProgress<PrintingProgressReportModel> progress,
        PrintingProgressReportModel report,
        PrintTypeModel? printTypeModelOverride)
    {
        // Files that are not staged PDFs are already dequeued by PrintQueue, so they are dropped
        // without printing or reporting.
        if (file is not StagedPDFFileModel stagedFile)
            return;

        List<int> pages = new();

        // Report progress for the file, prior to printing for better feedback
        while (stagedFile.PagesToRender.Count > 0)
        {
            // Draining PagesToRender consumes it, so a second PrintPages call for the same file
            // would find no pages. The report fields are overwritten on each pass, so for pages 1,
            // 2 and 3 the single report carries page 3 and that page's copy number.
            RenderablePageModel page = stagedFile.PagesToRender.Dequeue();
            
            pages.Add(page.PageNumber);

            report.CurrentStage = string.Empty;
            report.FileName = stagedFile.FileNameExtension;
            report.PageNumber = page.PageNumber;
            report.CopyNumber = page.CopyNumber;
        }
        
        progress.Report(report);

        // The "N" format gives 32 hex digits without hyphens, so each call gets its own file name
        // in the temp directory.
        string tempPdf = Path.Combine(Path.GetTempPath(), $"rallezo-print-{Guid.NewGuid():N}.pdf");
        try
        {
            MacPrintSettingsModel settings = await GetMacPrintSettingsAsync(stagedFile, printTypeModelOverride);

            MacPageGeometryModel pageGeometry = await _printInteropService.GetPageGeometry(settings.Preset);

            // All three rectangles come from the same geometry, area mode and file, so they stay
            // consistent with each other for the drawing step.
            SKRect printableRect = MacPrintGeometryHelper.GetPrintableRect(pageGeometry, settings.PrintableAreaMode, stagedFile);

            SKRect centeredSafeRect = MacPrintGeometryHelper.GetCenteredSafeRect(pageGeometry, settings.PrintableAreaMode, stagedFile);

            SKRect pageBounds = MacPrintGeometryHelper.GetPaperRect(pageGeometry, settings.PrintableAreaMode, stagedFile);

            LogMacPrintJobGeometry(
                stagedFile,
                settings,
                pageGeometry,
                printableRect,
                centeredSafeRect,
                pageBounds,
                pages);

            // The PDF service writes the whole job, with the selected pages laid out in the
            // computed rectangles, to tempPdf before anything is sent to the printer.
            await _pdfService.CreatePrintJobPdfAsync(
                stagedFile,
                pages,
                tempPdf,
                centeredSafeRect,
                printableRect,
                pageBounds,
                PrintType,
                settings
            );

            // The copy number comes from the staged file, not from the last page read above, so a
            // file staged as copy 2 gives a job named "<name> - Copy 2".
            string jobName = $"{stagedFile.FileNameExtension} - Copy {stagedFile.CopyNumber}";
            
            await _printInteropService.PrintPdfJobAsync(settings.Preset, tempPdf, jobName);
            
            // Report the actual finish of printing
            report.ProgressIncrement += pages.Count;
            progress.Report(report);
        } catch (PrintPageNotMadeServiceException ex)
        {
            _logger.LogWarning(
                ex,
                "A page couldn't be made to print | Document={DocumentName} | PrintType={PrintType}",
                stagedFile.FileNameExtension,
                PrintType);
            throw;
        } catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Mac print failed | Document={DocumentName} | PrintType={PrintType} | TempPdf={TempPdf} | PageCount={PageCount}",
                stagedFile.FileNameExtension,
                PrintType,
                tempPdf,
                pages.Count);
            throw;
        } finally
        {
            // This runs after success and after both catches, so the temp PDF is removed even when
            // printing fails.
            try
            {
                if (File.Exists(tempPdf))
                    File.Delete(tempPdf);
            } catch
            {
                // Ignore temp file cleanup errors,
                // as that is nothing that would
                // induce an error for the user
            }
        }
    }

    /// <summary>
    /// With an override, a missing MacPrintPreset throws, and alignment is forced to Center with
    /// zero margins whatever the override holds. Without one, settings come from the print service,
    /// keyed by the file's printed page size and this queue's PrintType.
    /// </summary>
    protected virtual async Task<MacPrintSettingsModel> GetMacPrintSettingsAsync(
        StagedPDFFileModel stagedFile,
        PrintTypeModel? printTypeModelOverride)
    {
        if (printTypeModelOverride is not null)
        {
            if (printTypeModelOverride.MacPrintPreset is null)
                throw new InvalidOperationException("Mac print preset missing from override print settings.");

            return new MacPrintSettingsModel(
                printTypeModelOverride.MacPrintPreset,
                printTypeModelOverride.ScaleMode,
                PrintAlignment.Center,
                printTypeModelOverride.EnableTwoUpShrinkCompensation,
                new PrintMarginsModel(0f, 0f, 0f, 0f),
                printTypeModelOverride.ImpositionMode,
                printTypeModelOverride.PrintableAreaCompensationMode,
                printTypeModelOverride.PrintableAreaMode);
        }
        
        return await _printService.GetSinglePrinterModeSettings(
            stagedFile.PrintedPageSize,
            PrintType
        );
    }
    
    /// <summary>
    /// Each value keeps at most two decimals with trailing zeros dropped, for example 72 becomes
    /// "72" and 10.5 stays "10.5".
    /// </summary>
    private static string RectToString(SKRect rect)
    {
        return $"L={rect.Left:0.##},T={rect.Top:0.##},R={rect.Right:0.##},B={rect.Bottom:0.##},W={rect.Width:0.##},H={rect.Height:0.##}";
    }

    /// <summary>
    /// Records the resolved settings, raw preset geometry and the three computed rectangles in one
    /// structured entry so layout problems can be traced per document.
    /// </summary>
    private void LogMacPrintJobGeometry(
        StagedPDFFileModel stagedFile,
        MacPrintSettingsModel settings,
        MacPageGeometryModel pageGeometry,
        SKRect printableRect,
        SKRect centeredSafeRect,
        SKRect pageBounds,
        IReadOnlyList<int> pages)
    {
        _logger.LogInformation(
            "Mac print geometry | Document={DocumentName} | Printer={PrinterName} | PrintType={PrintType} | ScaleMode={ScaleMode} | Alignment={Alignment} | TwoUpCompensation={TwoUpCompensation} | Pages={Pages} | PaperWidthPoints={PaperWidthPoints} | PaperHeightPoints={PaperHeightPoints} | PrintableLeftPoints={PrintableLeftPoints} | PrintableTopPoints={PrintableTopPoints} | PrintableRightPoints={PrintableRightPoints} | PrintableBottomPoints={PrintableBottomPoints} | PrintableWidthPoints={PrintableWidthPoints} | PrintableHeightPoints={PrintableHeightPoints} | LeftMarginPoints={LeftMarginPoints} | RightMarginPoints={RightMarginPoints} | TopMarginPoints={TopMarginPoints} | BottomMarginPoints={BottomMarginPoints} | PrintableRectPoints={PrintableRect} | CenteredSafeRectPoints={CenteredSafeRect} | PageBoundsPoints={PageBounds}",
            stagedFile.FileNameExtension,
            settings.Preset.PrinterName,
            PrintType,
            settings.ScaleMode,
            settings.Alignment,
            settings.EnableTwoUpShrinkCompensation,
            string.Join(",", pages),
            pageGeometry.PaperWidthPoints,
            pageGeometry.PaperHeightPoints,
            pageGeometry.PrintableLeftPoints,
            pageGeometry.PrintableTopPoints,
            pageGeometry.PrintableRightPoints,
            pageGeometry.PrintableBottomPoints,
            pageGeometry.PrintableWidthPoints,
            pageGeometry.PrintableHeightPoints,
            pageGeometry.LeftMarginPoints,
            pageGeometry.RightMarginPoints,
            pageGeometry.TopMarginPoints,
            pageGeometry.BottomMarginPoints,
            RectToString(printableRect),
            RectToString(centeredSafeRect),
            RectToString(pageBounds));
    }
}
