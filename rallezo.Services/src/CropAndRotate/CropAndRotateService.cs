/*
 * Applies page edits to selected PDF files on disk and keeps each file's cached page sizes in
 * step. Rotate, Crop and UnCrop each open the file, change the chosen pages with PdfiumLight, save
 * to a sibling temp file, swap it over the original and refresh the page models. Their async
 * overloads loop over the selected files and report one step per file. Deskew first sends every
 * chosen page to the worker pool at once to measure its skew, then applies the results page by
 * page, turning content in place or else replacing the page with a deskewed render. Failed page
 * numbers are gathered per file and raised together once every selected file has been tried.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Progress.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using rallezo.Services.Exceptions;
using rallezo.Shared;
using rallezo.Services.Pdf;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;

namespace rallezo.Services.CropAndRotate;

public class CropAndRotateService : ICropAndRotateService
{
    /// <summary>
    /// Shared by all Deskew calls, which queue one request per chosen page and a second one for
    /// each page that falls back to a render.
    /// </summary>
    private readonly IPdfWorkerPoolService _pdfWorkerPoolService;
    private readonly ILogger<CropAndRotateService> _logger;

    public CropAndRotateService(IPdfWorkerPoolService pdfWorkerPoolService, ILogger<CropAndRotateService> logger)
    {
       _pdfWorkerPoolService = pdfWorkerPoolService;
        _logger = logger;
    }

    /// <summary>
    /// Without operationsCount the report total is the number of selected files, one step each;
    /// operationsCount and progressIncrement are passed to InitialiseReport in its place so a
    /// caller can fold these steps into a larger count.
    /// </summary>
    public async Task Rotate(IProgress<ProgressReportModel> progress, 
        IEnumerable<IFile> files, Pages pagesType, int pageIndex = 0, bool clockWise = true,
        int? operationsCount = null, int progressIncrement = 0)
    {
        var report = ProgressReportModel.InitialiseReport(operationsCount ?? 
                                                          files.Count(f => f.IsSelected), 
                                                          progressIncrement);
        report.CurrentStage = "Rotating...";
        progress.Report(report);
        // The short delay yields to the caller between the synchronous file rewrites so the
        // reported progress can be shown.
        await Task.Delay(10);
        foreach (var file in files.Where(f => f.IsSelected))
        {
            // Runs synchronously per file; an exception from any file stops the loop, and files
            // already handled stay changed on disk.
            Rotate(file, pagesType, pageIndex, clockWise);
            report.ProgressIncrement++;
            progress.Report(report);
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// Only a PDFFileModel can be rotated, and any other IFile throws. Each chosen page turns one
    /// quarter step from its own current rotation, so pages with mixed rotations stay mixed.
    /// </summary>
    public void Rotate(IFile file, Pages pagesType, int pageIndex = 0, bool clockWise = true)
    {
        if (file is not PDFFileModel pdfFileModel)
        {
            throw new ArgumentServiceException(nameof(file));
        }

        // Work on a sibling copy and swap it in rather than writing straight back to the original.
        string tempFilePath = FileAccessRetry.TempPathFor(pdfFileModel.FullFileName);
        var relevantPageIndices = pagesType.GetPageIndicesToProcess(pdfFileModel.NumPages, pageIndex);
        var newSizes = new List<(int Index, SkiaSharp.SKSize Size)>();
        using (var stream = FileAccessRetry.OpenRead(pdfFileModel.FullFileName))
        {
            using var pdfDocument = new PdfiumLight.PdfDocument(stream, pdfFileModel.Password);

            foreach (var pageIndexToProcess in relevantPageIndices)
            {
                using (var page = pdfDocument.GetPage(pageIndexToProcess))
                {
                    int newRotation = GetNewRotation(page, clockWise);
                    page.RotatePage(newRotation);
                }

                // Read the page size back from the document so the page models reflect the change.
                newSizes.Add((pageIndexToProcess, pdfDocument.GetPageSize(pageIndexToProcess)));
            }

            // Save runs inside the using block, while the document and its source stream are still
            // open.
            FileAccessRetry.WriteTempFile(tempFilePath, stream => pdfDocument.Save(stream));
        }

        // The swap comes after the using block, so the read stream no longer holds the original
        // open.
        FileAccessRetry.ReplaceFile(tempFilePath, file.FullFileName);

        // Page models change only after the swap succeeds. If saving or replacing throws, they
        // still match the untouched file.
        ApplyPageSizes(pdfFileModel, newSizes);
    }

    /// <summary>
    /// Refreshes the cached page models so the widths and heights reflect the file on disk.
    /// </summary>
    private static void ApplyPageSizes(PDFFileModel file, IEnumerable<(int Index, SkiaSharp.SKSize Size)> newSizes)
    {
        // Each index must lie within PageModels. Only the listed pages are touched, and every
        // other page keeps its cached size.
        foreach (var (index, size) in newSizes)
        {
            file.PageModels[index].Width = size.Width;
            file.PageModels[index].Height = size.Height;
        }
    }

    /// <summary>
    /// Rotation is a count of quarter turns from 0 to 3 that wraps both ways: 3 turned clockwise
    /// gives 0, and 0 turned counter-clockwise gives 3.
    /// </summary>
    private int GetNewRotation(PdfiumLight.PdfPage page, bool clockwise)
    {
        var currentRotation = page.GetRotation();
        if (clockwise)
        {
            currentRotation += 1;
            if (currentRotation == 4)
            {
               currentRotation = 0;
            }
        }
        else
        {
            currentRotation -= 1;
            if (currentRotation == -1)
            {
                currentRotation = 3;
            }
        }
        return currentRotation;
    }

    /// <summary>
    /// Unlike Rotate, the total is always the number of selected files and counting starts at zero.
    /// </summary>
    public async Task Crop(IProgress<ProgressReportModel> progress,
        IEnumerable<IFile> files, double left, double top, double width, double height, 
        double renderWidth, double renderHeight, Pages pagesType, int pageIndex = 0)
    {
        var report = ProgressReportModel.InitialiseReport(files.Count(f => f.IsSelected), 0);
        report.CurrentStage = "Cropping...";
        progress.Report(report);
        await Task.Delay(10);
        foreach (var file in files.Where(f => f.IsSelected))
        {
            Crop(file, left, top, width, height, renderWidth, renderHeight, pagesType, pageIndex);
            report.ProgressIncrement++;
            progress.Report(report);
            await Task.Delay(10);
        }
    }
    
    /// <summary>
    /// The same crop rectangle and render size are applied to every chosen page. A non-PDF file
    /// throws before anything is opened.
    /// </summary>
    public void Crop(IFile file, double left, double top, double width, double height, 
        double renderWidth, double renderHeight, Pages pagesType, int pageIndex = 0)
    {
        if (file is not PDFFileModel pdfFileModel)
        {
            throw new ArgumentServiceException(nameof(file));
        }

        // Work on a sibling copy and swap it in (see Rotate).
        string tempFilePath = FileAccessRetry.TempPathFor(pdfFileModel.FullFileName);
        var relevantPageIndices = pagesType.GetPageIndicesToProcess(pdfFileModel.NumPages, pageIndex);
        var newSizes = new List<(int Index, SkiaSharp.SKSize Size)>();
        using (var stream = FileAccessRetry.OpenRead(pdfFileModel.FullFileName))
        {
            using var pdfDocument = new PdfiumLight.PdfDocument(stream, pdfFileModel.Password);

            foreach (var pageIndexToProcess in relevantPageIndices)
            {
                using (var page = pdfDocument.GetPage(pageIndexToProcess))
                {
                    page.CropPage(left, top, width, height, renderWidth, renderHeight);
                }

                // Read the page size back from the document so the page models reflect the change.
                newSizes.Add((pageIndexToProcess, pdfDocument.GetPageSize(pageIndexToProcess)));
            }

            FileAccessRetry.WriteTempFile(tempFilePath, stream => pdfDocument.Save(stream));
        }

        FileAccessRetry.ReplaceFile(tempFilePath, pdfFileModel.FullFileName);

        ApplyPageSizes(pdfFileModel, newSizes);
    }

    public async Task UnCrop(IProgress<ProgressReportModel> progress,
        IEnumerable<IFile> files, Pages pagesType, int pageIndex = 0)
    {
        var report = ProgressReportModel.InitialiseReport(files.Count(f => f.IsSelected), 0);
        report.CurrentStage = "Un-cropping...";
        progress.Report(report);
        await Task.Delay(10);
        foreach (var file in files.Where(f => f.IsSelected))
        {
            UnCrop(file, pagesType, pageIndex);
            report.ProgressIncrement++;
            progress.Report(report);
            await Task.Delay(10);
        }
    }
    
    /// <summary>
    /// Follows the same open, change, save, swap and refresh steps as Crop, with no rectangle.
    /// </summary>
    public void UnCrop(IFile file, Pages pagesType, int pageIndex = 0)
    {
        if (file is not PDFFileModel pdfFileModel)
        {
            throw new ArgumentServiceException(nameof(file));
        }

        // Work on a sibling copy and swap it in (see Rotate).
        string tempFilePath = FileAccessRetry.TempPathFor(pdfFileModel.FullFileName);
        var relevantPageIndices = pagesType.GetPageIndicesToProcess(pdfFileModel.NumPages, pageIndex);
        var newSizes = new List<(int Index, SkiaSharp.SKSize Size)>();
        using (var stream = FileAccessRetry.OpenRead(pdfFileModel.FullFileName))
        {
            using var pdfDocument = new PdfiumLight.PdfDocument(stream, pdfFileModel.Password);

            foreach (var pageIndexToProcess in relevantPageIndices)
            {
                using (var page = pdfDocument.GetPage(pageIndexToProcess))
                {
                    page.UnCropPage();
                }

                // Read the page size back from the document so the page models reflect the change.
                newSizes.Add((pageIndexToProcess, pdfDocument.GetPageSize(pageIndexToProcess)));
            }

            FileAccessRetry.WriteTempFile(tempFilePath, stream => pdfDocument.Save(stream));
        }

        FileAccessRetry.ReplaceFile(tempFilePath, pdfFileModel.FullFileName);

        ApplyPageSizes(pdfFileModel, newSizes);
    }

    /// <summary>
    /// The total comes from GetNumberOfOperations, so it matches the three steps per page plus one
    /// per file that the per-file Deskew reports.
    /// </summary>
    public async Task Deskew(IProgress<ProgressReportModel> progress, IEnumerable<IFile> files, Pages pagesType, int pageIndex = 0)
    {
        int count = GetNumberOfOperations(files, pagesType, pageIndex);
        var report = ProgressReportModel.InitialiseReport(count, 0);
        report.CurrentStage = "Deskewing...";
        progress.Report(report);
        await Task.Delay(10);

        var failed = new List<string>();
        FileMissingServiceException? missing = null;
        // A missing file does not stop the run: it is logged, the first one is kept, and the
        // remaining files are still deskewed. Other exceptions, such as one for a non-PDF file,
        // propagate at once.
        foreach (var file in files.Where(f => f.IsSelected))
        {
            try
            {
                var failedPageNumbers = await Deskew(progress, report, file, pagesType, pageIndex);

                if (failedPageNumbers.Count > 0)
                {
                    // Each failing file adds one line with its name, its extension and its
                    // one-based failed page numbers joined by commas.
                    failed.Add(file.FileName + file.FileExtension + ": " + string.Join(", ", failedPageNumbers));
                }
            }
            catch (FileMissingServiceException ex)
            {
                _logger.LogInformation("The file {FileName} has been moved or deleted.", Path.GetFileName(ex.FilePath));
                missing ??= ex;
            }
        }

        var pagesFailed = failed.Count > 0
            ? new ServiceException("DeskewFailedForPages", string.Join(Environment.NewLine, failed))
            : null;

        // A missing file outranks page failures. The first missing file's path is thrown again,
        // with the page-failure exception, if there is one, passed along so neither is lost.
        if (missing is not null)
        {
            throw new FileMissingServiceException(missing.FilePath, pagesFailed);
        }

        if (pagesFailed is not null)
        {
            throw pagesFailed;
        }
    }

    /// <summary>
    /// Returns the sorted one-based numbers of pages that could not be deskewed. Throws for a
    /// non-PDF file and for a file that is gone, whether found before starting or reported by any
    /// worker.
    /// </summary>
    public async Task<List<int>> Deskew(IProgress<ProgressReportModel> progress, 
                                       ProgressReportModel report, IFile file, Pages pagesType, int pageIndex = 0)
    {
        if (file is not PDFFileModel pdfFileModel)
        {
           throw new ArgumentServiceException("FileMustBePdf", nameof(file));
        }

        if (!File.Exists(pdfFileModel.FullFileName))
        {
            throw new FileMissingServiceException(pdfFileModel.FullFileName);
        }

        // Sorted so that pages are applied, and their sizes recorded, in ascending order whatever
        // order GetPageIndicesToProcess yields.
        var pageIndicesToProcess = pagesType.GetPageIndicesToProcess(pdfFileModel.NumPages, pageIndex)
            .OrderBy(x => x).ToList();
        
        var failedPageNumbers = new ConcurrentBag<int>();

        // Per-page failures are tolerated, so one page's exception must not cancel the siblings:
        // each task logs, records the failure and returns null instead of throwing.
        // A missing file is not a per-page failure: it aborts the whole run.
        FileMissingServiceException? missing = null;
        // Keyed by page index so the apply loop can await each page's own result.
        var deskewTasks = new Dictionary<int, Task<DeskewPageResponse?>>();
        foreach (var pageIndexToProcess in pageIndicesToProcess)
        {
            // Every page is started at once. Each task reports one step on entry and one in
            // finally, two of the three steps counted per page.
            deskewTasks[pageIndexToProcess] = Task.Run(async () =>
            {
                lock (report) { report.ProgressIncrement++; }
                progress.Report(report);
                await Task.Yield();

                try
                {
                    var request = new DeskewPageRequest
                    {
                        FilePath = file.FullFileName,
                        PageIndex = pageIndexToProcess,
                        Password = file.Password
                    };

                    var response = await _pdfWorkerPoolService.QueueRequestAsync(request);

                    // A reply of the wrong type throws inside the try, so the catch below counts
                    // it as a failed page.
                    return response as DeskewPageResponse
                           ?? throw new InvalidOperationServiceException("IncorrectResponseTypeReceivedFromWorker");
                }
                catch (FileMissingServiceException ex)
                {
                    missing = ex;
                    return null;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Could not deskew page {PageNumber} of {File}.",
                        pageIndexToProcess + 1, file.FullFileName);
                    // Page numbers are stored one-based. A page recorded here returns null, so the
                    // apply loop skips it and it is never recorded twice.
                    failedPageNumbers.Add(pageIndexToProcess + 1);
                    return null;
                }
                finally
                {
                    lock (report) { report.ProgressIncrement++; }
                    progress.Report(report);
                }
            });
        }
        // All measurements finish before the file is opened for editing.
        await Task.WhenAll(deskewTasks.Values);

        // A missing file reported for any page aborts the whole file before anything is written.
        if (missing is not null)
        {
            throw missing;
        }

        string tempFilePath = FileAccessRetry.TempPathFor(pdfFileModel.FullFileName);
        var newSizes = new List<(int Index, SkiaSharp.SKSize Size)>();
        using (var document = new PdfiumLight.PdfDocument(pdfFileModel.FullFileName, pdfFileModel.Password, false))
        {
            foreach (var pageIndexToProcess in pageIndicesToProcess)
            {
                // Each task has already completed here, so awaiting it only hands back its result.
                var deskewResponse = await deskewTasks[pageIndexToProcess];

                // A page the worker skipped or could not process is left as it was.
                if (deskewResponse is null || deskewResponse.Skip)
                {
                    // Skipped pages still report their third step, so the count reached matches
                    // GetNumberOfOperations.
                    report.ProgressIncrement++;
                    progress.Report(report);
                    await Task.Yield();
                    continue;
                }

                // A page that needs no correction is left as it was.
                if (deskewResponse.Angle == 0)
                {
                    report.ProgressIncrement++;
                    progress.Report(report);
                    await Task.Yield();
                    continue;
                }

                // Turning the content in place is tried first. The page is rebuilt from a render
                // only if that fails.
                bool couldNotDeskewPage = !TryRotatePageContent(document, pageIndexToProcess, deskewResponse.Angle, file.FullFileName);

                if (couldNotDeskewPage)
                {
                    couldNotDeskewPage = !await TryRasterisePage(document, file, pageIndexToProcess);
                }

                if (couldNotDeskewPage)
                {
                    // Reached only when both the in-place turn and the rendered replacement have
                    // failed.
                    failedPageNumbers.Add(pageIndexToProcess + 1);
                }

                // The rotation may change the page's dimensions, so re-read the size for the page models.
                newSizes.Add((pageIndexToProcess, document.GetPageSize(pageIndexToProcess)));

                report.ProgressIncrement++;
                progress.Report(report);
                await Task.Yield();
            }

            // Pages that were skipped or failed are saved unchanged along with the rest of the
            // document.
            FileAccessRetry.WriteTempFile(tempFilePath, stream => document.Save(stream));
        }

        FileAccessRetry.ReplaceFile(tempFilePath, pdfFileModel.FullFileName);

        ApplyPageSizes(pdfFileModel, newSizes);

        // The final step per file, the extra one that GetNumberOfOperations adds for each file.
        report.ProgressIncrement++;
        progress.Report(report);
        await Task.Yield();

        // Tasks added to the bag in any order, so the numbers are copied out in ascending order.
        return failedPageNumbers.Order().ToList();
    }

    /// <summary>
    /// Turns the page's content in place by the angle the detector measured.
    /// False where that could not be done.
    /// </summary>
    private bool TryRotatePageContent(PdfiumLight.PdfDocument document, int pageIndex, double angle, string fileName)
    {
        // An exception and a false result from RotatePageContent both log a warning and return
        // false, which sends the caller to the render fallback.
        try
        {
            using var page = document.GetPage(pageIndex);
            if (RotatePageContent(page, angle))
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not turn page {PageNumber} of {File}; deskewing it from its render.",
                pageIndex + 1, fileName);
            return false;
        }

        _logger.LogWarning("Could not turn page {PageNumber} of {File}; deskewing it from its render.",
            pageIndex + 1, fileName);
        return false;
    }

    /// <summary>
    /// Overridable seam over PDFium's in-place content rotation.
    /// </summary>
    protected virtual bool RotatePageContent(PdfiumLight.PdfPage page, double angle)
    {
        return page.RotateUntaggedContent(angle);
    }

    /// <summary>
    /// Deskews the page from its rasterised render and puts the result in its place,
    /// keeping what is tagged on the original page.
    /// </summary>
    private async Task<bool> TryRasterisePage(PdfiumLight.PdfDocument document, IFile file, int pageIndex)
    {
        byte[]? pdfPageData = default;
        try
        {
            var request = new DeskewPageRequest
            {
                FilePath = file.FullFileName,
                PageIndex = pageIndex,
                Password = file.Password,
                Rasterise = true
            };

            // A second worker request, this time with Rasterise set, asks for the page as PDF
            // bytes. It names the file on disk rather than passing the open document.
            var response = await _pdfWorkerPoolService.QueueRequestAsync(request);

            // With no usable bytes, a Skip reply counts as success and leaves the page as it was,
            // while any other reply type or missing data is a failure. For example, a
            // DeskewPageResponse with Skip true and no data returns true.
            if (response is not DeskewPageResponse deskewResponse
                || (pdfPageData = deskewResponse.PdfPageData) is null)
            {
                return response is DeskewPageResponse { Skip: true };
            }

            using var deskewedStream = new MemoryStream(pdfPageData);
            // The returned bytes are opened as a document of their own, with no password.
            using var sourceDocument = new PdfiumLight.PdfDocument(deskewedStream, null);
            // A false result means the page could not be swapped while keeping its tagged content,
            // so the page counts as failed.
            if (document.ReplacePageKeepingTagged(pageIndex, sourceDocument))
            {
                return true;
            }

            _logger.LogError("Could not deskew page {PageNumber} of {File}: what's on it couldn't be kept.",
                pageIndex + 1, file.FullFileName);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not deskew page {PageNumber} of {File}.",
                pageIndex + 1, file.FullFileName);
            return false;
        }
    }

    /// <summary>
    /// Counts three steps for each chosen page and one for each selected file, matching what the
    /// per-file Deskew reports. For example, two selected files with 4 and 1 chosen pages give
    /// (4×3+1)+(1×3+1) = 17.
    /// </summary>
    public int GetNumberOfOperations(IEnumerable<IFile> files, Pages pagesType, int pageIndex = 0)
    {
        int result = 0;
        foreach (var file in files.Where(f => f.IsSelected))
        {
            var relevantPageIndices = pagesType.GetPageIndicesToProcess(file.NumPages, pageIndex);
            result += relevantPageIndices.Count() * 3 + 1;
        }
        return result;
    }
}
