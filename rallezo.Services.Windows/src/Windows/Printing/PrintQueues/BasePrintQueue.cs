/*
 * Prints queued staged PDF files through a System.Drawing PrintDocument, one file at a time.
 * PrintPages first resolves printer and layout settings, then attaches BeginPrint, PrintPage and
 * EndPrint handlers before calling Print. BeginPrint opens the file and PDF document, each
 * PrintPage event renders and places one queued page, and EndPrint disposes both. The stream, the
 * document and the page counter are shared fields that these handlers read and reset across the
 * events of one job. Subclasses override IsLeftPage, which reads the page counter, to choose the
 * side used for printable-area compensation.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Pdf.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Printing.Windows;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using rallezo.Services.Windows.Extensions;
using rallezo.Services.Windows.Helpers;
using rallezo.Services.Windows.Printing.Models;
using ReactiveUI;
using PdfiumLight;

namespace rallezo.Services.Windows.Printing.PrintQueues;

public class BasePrintQueue : ReactiveObject, IPrintQueue
{
    protected readonly IWindowsPrintService _printService;
    protected readonly ISettingsService _settingsService;
    protected readonly IPdfDrawingService _pdfService;
    protected ILogger logger;
    /// <summary>
    /// Set in BeginPrint and disposed in EndPrint; PrintPage returns without drawing while
    /// _document is null.
    /// </summary>
    private FileStream? _stream;
    private PdfDocument? _document;
    private Queue<IStagedFile> _queue;
    /// <summary>
    /// Counts pages drawn in the current job: reset to 0 in BeginPrint and incremented only after a
    /// page is drawn. Subclasses use its parity.
    /// </summary>
    protected int _pageIndexBeingPrinted = 0;

    public BasePrintQueue(
        ISettingsService settingsService,
        IWindowsPrintService printService,
        IPdfDrawingService pdfService,
        PrintType printType,
        ILoggerFactory loggerFactory)
    {
        _settingsService = settingsService;
        _printService = printService;
        _pdfService = pdfService;
        _queue = new Queue<IStagedFile>();
        PrintType = printType;
        logger = loggerFactory.CreateLogger("Printing.Diagnostics");
    }

    public PrintType PrintType { get; }

    /// <summary>
    /// The setter raises change notification only when the whole queue is replaced; Enqueue and
    /// Dequeue on the same instance raise nothing.
    /// </summary>
    public Queue<IStagedFile> Queue
    {
        get => _queue;
        set => this.RaiseAndSetIfChanged(ref _queue, value);
    }
    
    /// <summary>
    /// Default for queues that don't override it: every page counts as a left page. The value only
    /// matters when the compensation mode is Compensate.
    /// </summary>
    protected virtual bool IsLeftPage()
    {
        return true;
    }

    public virtual void AddToQueue(IStagedFile file)
    {
        Queue.Enqueue(file);
    }

    /// <summary>
    /// Files print in FIFO order, each awaited before the next. If PrintPages throws, the loop
    /// stops and the files after the failing one stay in the queue.
    /// </summary>
    public virtual async Task PrintQueue(
        IProgress<PrintingProgressReportModel> progress,
        PrintingProgressReportModel report,
        PrintTypeModel? printTypeModelOverride)
    {
        while (Queue.Count > 0)
        {
            var file = Queue.Dequeue();
            await PrintPages(file, progress, report, printTypeModelOverride);
        }
    }

    public virtual async Task PrintPages(
        IStagedFile file,
        IProgress<PrintingProgressReportModel> progress,
        PrintingProgressReportModel report,
        PrintTypeModel? printTypeModelOverride)
    {
        // Non-PDF files are rejected before any printer or file work starts.
        if (file is not StagedPDFFileModel stagedFile)
        {
            throw new InvalidOperationException("Can only print PDFs");
        }

        using var pd = new PrintDocument();

        // Text canvas objects are loaded once per file and reused for every page rendered in this
        // job.
        var pageTextCanvasObjects = await _pdfService.GetPageTextCanvasObjectsForPrinting(stagedFile);
        // The document's own PrinterSettings is the starting object; on the override path
        // GetPrinterSettings changes it in place.
        var printSettings = await GetPrinterSettings(
            pd.PrinterSettings,
            file.PrintedPageSize,
            PrintType,
            printTypeModelOverride);

        pd.BeginPrint += (_, __) =>
        {
            // The file is opened read-only with FileShare.Read. If the PdfDocument constructor
            // fails, the stream is closed and cleared before the exception is rethrown.
            _stream = File.Open(file.FullFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                _document = new PdfDocument(_stream, null);
            }
            catch
            {
                _stream.Dispose();
                _stream = null;
                throw;
            }
            // Reset per job so the left/right parity starts at index 0 for every file.
            _pageIndexBeingPrinted = 0;
        };

        pd.PrintPage += (sender, args) =>
            PrintPage(sender!, args, stagedFile, pageTextCanvasObjects, printSettings, progress, report);

        pd.EndPrint += (_, __) =>
        {
            _document?.Dispose();
            _stream?.Dispose();
        };

        pd.DocumentName = file.FileNameExtension;
        pd.PrinterSettings = printSettings.PrinterSettings;
        // The paper size comes from the staged file's printed page size and is set after the
        // printer settings have been applied.
        pd.DefaultPageSettings.PaperSize = file.PrintedPageSize.GetPaperSize();

        pd.Print();
    }

    /// <summary>
    /// Handles one PrintPage event by dequeuing one entry from stagedFile.PagesToRender. Each entry
    /// carries a page number and a copy number, and the job ends when the queue is empty.
    /// </summary>
    protected virtual void PrintPage(
        object o,
        PrintPageEventArgs e,
        StagedPDFFileModel stagedFile,
        IEnumerable<PageTextCanvasObjectModel> pageTextCanvasObjects,
        WindowsPrintSettingsModel printSettings,
        IProgress<PrintingProgressReportModel> progress,
        PrintingProgressReportModel report)
    {
        if(_document == null)
            return;

        var doc = _document;
        try
        {
            // Set to true before any work, so a return after this point still requests another
            // page. Only the last-entry check below ends the job.
            e.HasMorePages = true;

            // Dequeue throws on an empty queue; the catch below logs that and rethrows.
            var page = stagedFile.PagesToRender.Dequeue();

            report.CurrentStage = "";
            report.FileName = stagedFile.FileNameExtension;
            report.PageNumber = page.PageNumber;
            report.CopyNumber = page.CopyNumber;
            progress.Report(report);

            // PageNumber is 1-based and GetPage takes a 0-based index, so page 1 is read at index
            // 0.
            using var pdfPage = doc.GetPage(page.PageNumber - 1);
            // The layout uses the PDF's physical size, not the bitmap's pixel size, so render
            // resolution doesn't change the printed size.
            var sourcePageHi = GetPdfPageSizeInHundredthsInch(pdfPage);

            using var skBitmap = _pdfService.GetRenderedPageForPrinting(
                doc,
                page.PageNumber,
                pageTextCanvasObjects);

            using var bmp = skBitmap.SkBitmapToGdiBitmap();

            // If no Graphics is supplied, the page already dequeued is not drawn and the counter
            // doesn't advance.
            var graphics = e.Graphics;
            if (graphics == null)
                return;

                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;

            // printableRect is passed only to the diagnostics log. Placement uses
            // centeredSafeRect.
            var printableRect = e.GetPrintableRect();
            var centeredSafeRect = e.GetCenteredSafeRect(
                printSettings.PrintableAreaMode,
                stagedFile);

            // Margins are zero and alignment is fixed at Center here, whatever
            // printSettings.Alignment holds; that setting appears only in the log.
            var layoutOptions = new PrintLayoutOptions(
                printSettings.ScaleMode,
                new PrintMarginsModel(0f, 0f, 0f, 0f),
                PrintAlignment.Center);

            var destRect = WindowsPrintLayoutCalculator.CalculateDestinationRect(
                sourcePageHi,
                centeredSafeRect, // constrain to safe/desired area first
                e.PageBounds,
                layoutOptions,
                PrintType,
                printSettings.EnableTwoUpShrinkCompensation);

            // Read before the counter is incremented, so the first page of a job is evaluated at
            // index 0.
            var isLeftPage = IsLeftPage();
            if (printSettings.PrintableAreaCompensationMode == PrintableAreaCompensationMode.Compensate)
            {
                // The rectangle is shifted only under Compensate. With any other mode, the
                // calculated rectangle is used as is.
                destRect = TwoUpCompensationHelper.ApplyIfNeeded(destRect, e, PrintType, isLeftPage);
            }

            LogPrintPageDiagnostics(
                e,
                stagedFile,
                page,
                sourcePageHi,
                printableRect,
                centeredSafeRect,
                destRect,
                printSettings);

            // DrawImage scales the bitmap to fill destRect.
            graphics.DrawImage(bmp, destRect);
            graphics.ResetClip();

            // Emptying the page queue is the only place that ends the job normally.
            if (stagedFile.PagesToRender.Count == 0)
            {
                e.HasMorePages = false;
            }

            // The same report object is changed and sent again, so progress consumers see a
            // running increment per page.
            report.ProgressIncrement++;
            progress.Report(report);
            _pageIndexBeingPrinted++;
        }
        catch (Exception ex)
        {
            // RemainingPages is counted after the failed page was dequeued. The exception is
            // rethrown so the print job fails.
            logger.LogError(
                ex,
                "Error while printing page | Document={DocumentName} | Printer={PrinterName} | PrintType={PrintType} | RemainingPages={RemainingPages}",
                stagedFile.FileNameExtension,
                e.PageSettings.PrinterSettings.PrinterName,
                PrintType,
                stagedFile.PagesToRender.Count);

            throw;
        }
    }

    /// <summary>
    /// Uses the crop box when there is one, otherwise the media box. Math.Abs keeps the size
    /// positive when the box coordinates are inverted. Rotation values 1 and 3 swap width and
    /// height. Example: a 612 x 792 point box gives 612 / 72 * 100 = 850 by 792 / 72 * 100 = 1100
    /// hundredths of an inch.
    /// </summary>
    protected static SizeF GetPdfPageSizeInHundredthsInch(PdfPage page)
    {
        var crop = page.GetCropBox();
        var media = page.GetMediaBox();

        float left, right, top, bottom;

        if (crop is not null)
        {
            left = crop.Value.Left;
            right = crop.Value.Right;
            top = crop.Value.Top;
            bottom = crop.Value.Bottom;
        }
        else
        {
            left = media.Left;
            right = media.Right;
            top = media.Top;
            bottom = media.Bottom;
        }

        float width = Math.Abs(right - left);
        float height = Math.Abs(top - bottom);

        int rotation = page.GetRotation();
        if (rotation == 1 || rotation == 3)
        {
            (width, height) = (height, width);
        }

        const float pdfPointsPerInch = 72f;
        const float hundredthsPerInch = 100f;

        return new SizeF(
            width / pdfPointsPerInch * hundredthsPerInch,
            height / pdfPointsPerInch * hundredthsPerInch);
    }
    
    
    
    /// <summary>
    /// Two paths. With no override, the ps argument is replaced by the settings saved for this
    /// paper and print type. With an override, ps itself is changed and validated. Every returning
    /// path overwrites all six initial values below.
    /// </summary>
    public async Task<WindowsPrintSettingsModel> GetPrinterSettings(
        PrinterSettings ps,
        IPaper paperModel,
        PrintType printType,
        PrintTypeModel? printTypeModelOverride)
    {
        var scaleMode = PrintScaleMode.ActualSize;
        var alignment = PrintAlignment.Center;
        var enableTwoUpShrinkCompensation = true;
        var impositionMode = ImpositionMode.DriverManaged;
        var printableAreaCompensationMode = PrintableAreaCompensationMode.None;
        var printableAreaMode = PrintableAreaMode.DriverReported;

        if (printTypeModelOverride == null)
        {
            var printSettings = await _printService.GetSinglePrinterModeSettings(paperModel, printType);
            ps = printSettings.PrinterSettings;
            scaleMode = printSettings.ScaleMode;
            alignment = printSettings.Alignment;
            enableTwoUpShrinkCompensation = printSettings.EnableTwoUpShrinkCompensation;
            impositionMode = printSettings.ImpositionMode;
            printableAreaCompensationMode = printSettings.PrintableAreaCompensationMode;
            printableAreaMode = printSettings.PrintableAreaMode;
        }
        else
        {
            // The printer name is set before the validity check, so ps is already changed when the
            // check fails and the method throws.
            ps.PrinterName = printTypeModelOverride.SelectedPrinter;

            //Make sure the settings are valid for the printer
            if (_printService.IsPrintSettingValid(printTypeModelOverride))
            {
                _printService.RecallPrintSettings(ps, printTypeModelOverride);
                
                // GetHdevmode returns a global memory handle that the caller must free. Copying
                // the default page settings into it and applying it back pushes the page settings
                // into the driver's DEVMODE, and the finally block frees the handle even if either
                // step throws.
                var ipDevMode = ps.GetHdevmode();
                try
                {
                    ps.DefaultPageSettings.CopyToHdevmode(ipDevMode);
                    ps.SetHdevmode(ipDevMode);
                }
                finally
                {
                    Marshal.FreeHGlobal(ipDevMode);
                }
                
                scaleMode = printTypeModelOverride.ScaleMode;
                alignment = printTypeModelOverride.Alignment;
                enableTwoUpShrinkCompensation = printTypeModelOverride.EnableTwoUpShrinkCompensation;
                impositionMode = printTypeModelOverride.ImpositionMode;
                printableAreaCompensationMode = printTypeModelOverride.PrintableAreaCompensationMode;
                printableAreaMode = printTypeModelOverride.PrintableAreaMode;
            }
            else
                throw new ServiceException(
                    "ConfigurationNotValidForPrinter",
                    printTypeModelOverride.SelectedPrinter,
                    paperModel.Name,
                    printTypeModelOverride.PrintType.ToString());
        }

        return new WindowsPrintSettingsModel(
            ps,
            scaleMode,
            alignment,
            enableTwoUpShrinkCompensation,
            impositionMode,
            printableAreaCompensationMode,
            printableAreaMode);
    }
    
    
    
    /// <summary>
    /// Writes one Information entry per page with every rectangle used to place it, so a misplaced
    /// print can be traced from the log.
    /// </summary>
    private void LogPrintPageDiagnostics(
        PrintPageEventArgs e,
        StagedPDFFileModel stagedFile,
        RenderablePageModel page,
        SizeF sourcePagHi,
        RectangleF printableRect,
        RectangleF centeredSafeRect,
        RectangleF destRect,
        WindowsPrintSettingsModel printSettings)
    {
        logger.LogInformation(
            "Print page geometry | Document={DocumentName} | Printer={PrinterName} | PrintType={PrintType} | PageNumber={PageNumber} | CopyNumber={CopyNumber} | ScaleMode={ScaleMode} | Alignment={Alignment} | TwoUpShrinkCompensation={TwoUpCompensation} | SourcePageHi={SourcePageHi} | PageBounds={PageBounds} | MarginBounds={MarginBounds} | PrintableArea={PrintableArea} | HardMarginX={HardMarginX} | HardMarginY={HardMarginY} | PrintableRect={PrintableRect} | CenteredSafeRect={CenteredSafeRect} | DestRect={DestRect}",
            stagedFile.FileNameExtension,
            e.PageSettings.PrinterSettings.PrinterName,
            PrintType.ToString(),
            page.PageNumber,
            page.CopyNumber,
            printSettings.ScaleMode.ToString(),
            printSettings.Alignment.ToString(),
            printSettings.EnableTwoUpShrinkCompensation.ToString(),
            sourcePagHi.SizeToString(),
            e.PageBounds.RectToString(),
            e.MarginBounds.RectToString(),
            e.PageSettings.PrintableArea.RectToString(),
            e.PageSettings.HardMarginX,
            e.PageSettings.HardMarginY,
            printableRect.RectToString(),
            centeredSafeRect.RectToString(),
            destRect.RectToString());
    }
}
