/*
 * Rotates, crops, un-crops and deskews the chosen pages of the selected PDF files in place. Each
 * async overload sizes a progress report, reports it, and calls the per-file method for each
 * selected file, with short delays so a progress handler can run. Each per-file method opens the
 * original with PdfiumLight and changes the pages picked by the page selector. It then copies the
 * new page sizes into the file's page models, saves to the file's temp path and moves that file
 * over the original. Deskew sends pages to a worker pool in parallel, then splices the returned
 * pages back in page order.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Progress.Models;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using PdfiumLight;
using SkiaSharp;
using System.IO;

namespace rallezo.Services.CropAndRotate;

public class CropAndRotateService : ICropAndRotateService
{

    /// <summary>
    /// Only Deskew uses the worker pool; rotate, crop and un-crop run in-process.
    /// </summary>
    private readonly IPdfWorkerPoolService _pdfWorkerPoolService; 
    public CropAndRotateService(IPdfWorkerPoolService pdfWorkerPoolService)
    {
        _pdfWorkerPoolService = pdfWorkerPoolService;
    }

    public async Task Rotate(
        IProgress<ProgressReportModel> progress,
        IEnumerable<IFile> files,
        Pages pagesType,
        int pageIndex = 0,
        bool clockWise = true,
        int? operationsCount = null,
        int progressIncrement = 0)
    {
        // The total is operationsCount when given, otherwise the number of selected files, and
        // progressIncrement is passed along to InitialiseReport.
        var report = ProgressReportModel.InitialiseReport(operationsCount ?? files.Count(f => f.IsSelected), progressIncrement);
        report.CurrentStage = "Rotating...";
        progress.Report(report);
        // The per-file work is synchronous, so this short delay is what lets the caller's progress
        // handler run between files.
        await Task.Delay(10);
        foreach (var file in files.Where(f => f.IsSelected))
        {
            Rotate(file, pagesType, pageIndex, clockWise);
            report.ProgressIncrement++;
            progress.Report(report);
            await Task.Delay(10);
        }
    }

    public void Rotate(IFile file, Pages pagesType, int pageIndex = 0, bool clockWise = true)
    {
        // Only PDFFileModel is accepted; any other IFile throws ArgumentServiceException.
        if (file is not PDFFileModel pdfFile)
        {
            throw new ArgumentServiceException(nameof(file));
        }

        var tempPath = pdfFile.TempFullFileName;

        var pagesToRotate = pagesType.GetPageIndicesToProcess(pdfFile.NumPages, pageIndex);

        // The original is only read here and the result goes to the temp path, so the original
        // stays unchanged until the final move.
        using (var fileStream = File.OpenRead(pdfFile.FullFileName))
        using (var document = new PdfDocument(fileStream))
        {
            foreach (var pi in pagesToRotate)
            {
                using (var page = document.GetPage(pi))
                {
                    // Rotation values here are quarter-turn steps from 0 to 3, not degrees.
                    int currentRotation = GetNewRotation(page, clockWise);

                    page.RotatePage(currentRotation);
                }

                // The size is read after the rotation is applied, so the page model takes the
                // page's new size.
                var size = document.GetPageSize(pi);
                pdfFile.PageModels[pi].Width = size.Width;
                pdfFile.PageModels[pi].Height = size.Height;
            }

            // Create truncates, so a longer temporary file left from an earlier run does not keep
            // its trailing bytes after this save.
            using (var stream = File.Open(tempPath, FileMode.Create, FileAccess.ReadWrite))
            {
                document.Save(stream);
            }
        }
        // The move runs after the using blocks have closed both the original's stream and the temp
        // stream.
        pdfFile.MoveTempFileToPath(tempPath, file.FullFileName);
    }

    /// <summary>
    /// Steps the rotation one quarter turn and wraps within 0 to 3. For example, 3 clockwise gives
    /// 0, 0 anticlockwise gives 3, and 1 gives 2 clockwise or 0 anticlockwise.
    /// </summary>
    private int GetNewRotation(PdfPage page, bool clockwise)
    {
        int currentRotation = page.GetRotation();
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

    public async Task Crop(
        IProgress<ProgressReportModel> progress,
        IEnumerable<IFile> files,
        double left,
        double top,
        double width,
        double height,
        double renderWidth,
        double renderHeight,
        Pages pagesType,
        int pageIndex = 0)
    {
        // Unlike Rotate, the total is always the number of selected files, with no caller-supplied
        // count or offset.
        var report = ProgressReportModel.InitialiseReport(files.Count(f => f.IsSelected));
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

    public void Crop(
    IFile file,
    double left,
    double top,
    double width,
    double height,
    double renderWidth,
    double renderHeight,
    Pages pagesType,
    int pageIndex = 0)
    {
        if (file is not PDFFileModel pdfFile)
        {
            throw new ArgumentServiceException(nameof(file));
        }

        var tempPath = pdfFile.TempFullFileName;

        var pagesToRotate = pagesType.GetPageIndicesToProcess(pdfFile.NumPages, pageIndex);

        // Opened with FileShare.Read so that other readers of the original are not blocked while
        // it is edited.
        using (var fileStream = File.Open(pdfFile.FullFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var document = new PdfDocument(fileStream))
        {
            foreach (var pi in pagesToRotate)
            {
                using (var page = document.GetPage(pi))
                {
                    // The same rectangle and render size are applied to every selected page.
                    page.CropPage(left, top, width, height, renderWidth, renderHeight);
                }

                var size = document.GetPageSize(pi);
                pdfFile.PageModels[pi].Width = size.Width;
                pdfFile.PageModels[pi].Height = size.Height;
            }

            using (var stream = File.Open(tempPath, FileMode.Create, FileAccess.ReadWrite))
            {
                document.Save(stream);
            }
        }

        pdfFile.MoveTempFileToPath(tempPath, pdfFile.FullFileName);
    }

    public async Task UnCrop(IProgress<ProgressReportModel> progress, IEnumerable<IFile> files, Pages pagesType, int pageIndex = 0)
    {
        var report = ProgressReportModel.InitialiseReport(files.Count(f => f.IsSelected));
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

    public void UnCrop(IFile file, Pages pagesType, int pageIndex = 0)
    {
        if (file is not PDFFileModel pdfFile)
        {
            throw new ArgumentServiceException(nameof(file));
        }

        var tempPath = pdfFile.TempFullFileName;

        var pagesToRotate = pagesType.GetPageIndicesToProcess(pdfFile.NumPages, pageIndex);

        using (var fileStream = File.Open(pdfFile.FullFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var document = new PdfDocument(fileStream))
        {
            foreach (var pi in pagesToRotate)
            {
                using (var page = document.GetPage(pi))
                {
                    // UnCropPage takes no arguments, so every selected page is reset the same way
                    // whatever crop it had.
                    page.UnCropPage();
                }

                var size = document.GetPageSize(pi);
                pdfFile.PageModels[pi].Width = size.Width;
                pdfFile.PageModels[pi].Height = size.Height;
            }

            using (var stream = File.Open(tempPath, FileMode.Create, FileAccess.ReadWrite))
            {
                document.Save(stream);
            }
        }

        pdfFile.MoveTempFileToPath(tempPath, pdfFile.FullFileName);
    }

    public async Task Deskew(
        IProgress<ProgressReportModel> progress,
        IEnumerable<IFile> files,
        Pages pagesType,
        int pageIndex = 0)
    {
        // Here the total counts pages rather than files: three steps per page plus one per file,
        // as computed by GetNumberOfOperations.
        int count = GetNumberOfOperations(files, pagesType, pageIndex);
        var report = ProgressReportModel.InitialiseReport(count);
        report.CurrentStage = "Deskewing...";
        progress.Report(report);
        await Task.Delay(10);
        foreach (var file in files.Where(f => f.IsSelected))
        {
            // Files are deskewed one after another; only the pages within one file run in
            // parallel.
            await Deskew(progress, report, file, pagesType, pageIndex);
        }
    }

    public async Task Deskew(
        IProgress<ProgressReportModel> progress,
        ProgressReportModel report,
        IFile file,
        Pages pagesType,
        int pageIndex = 0)
    {
        if (file is not PDFFileModel pdfFileModel)
        {
            throw new ArgumentServiceException("FileMustBePdf", nameof(file));
        }

        // The indices are sorted so pages are spliced in order, and each replacement keeps the
        // page count unchanged so the remaining indices stay valid.
        var pageIndicesToProcess = pagesType.GetPageIndicesToProcess(pdfFileModel.NumPages, pageIndex).OrderBy(x => x).ToList();

        // pre process all the pages
        var deskewTasks = new Dictionary<int, Task<DeskewPageResponse>>();

        foreach (var pi in pageIndicesToProcess)
        {
            // Every worker task changes the shared report, so each increment is taken under a lock
            // on the report to keep progress counts right when workers run at the same time.
            deskewTasks[pi] = Task.Run(async () =>
            {
                lock (report) { report.ProgressIncrement++; }
                progress.Report(report);
                await Task.Yield();

                var request = new DeskewPageRequest
                {
                    FilePath = file.FullFileName,
                    PageIndex = pi // 0-based index
                };

                // The worker receives only the file path and page index, not any page data.
                var response = await _pdfWorkerPoolService.QueueRequestAsync(request);

                // Any other response type faults this page's task, and the exception surfaces when
                // the task is awaited in the serial loop below.
                if (response is not DeskewPageResponse deskewResponse)
                {
                    throw new InvalidOperationServiceException("IncorrectResponseTypeReceivedFromWorker");
                }

                lock (report) { report.ProgressIncrement++; }
                progress.Report(report);
                await Task.Yield();

                return deskewResponse;
            });
        }

        // now apply on serial

        string tempFilePath = pdfFileModel.TempFullFileName;

        // The document is saved to the temp path, so the original file the workers read from is
        // not written during processing.
        using (PdfDocument document = new PdfDocument(pdfFileModel.FullFileName))
        {
            foreach (var pi in pageIndicesToProcess)
            {
                // Tasks are awaited in page order, so a later page that finishes early is applied
                // only after the earlier ones.
                var deskewResponse = await deskewTasks[pi];

                // usually it got skipped but if the result is null, assume there is a problem
                if (deskewResponse == null || deskewResponse.PdfPageData == null || deskewResponse.Skip)
                {
                    // A skipped page still takes its third progress step, so the count still
                    // reaches the total from GetNumberOfOperations.
                    lock (report) { report.ProgressIncrement++; }
                    progress.Report(report);
                    await Task.Yield();
                    continue;
                }

                using (var deskewedStream = new MemoryStream())
                {
                    await deskewedStream.WriteAsync(deskewResponse.PdfPageData);
                    deskewedStream.Position = 0;

                    // Keep the width and height before removing it
                    var page = pdfFileModel.PageModels[pi];

                    using (var sourceDoc = new PdfDocument(deskewedStream))
                    {
                        // The deskewed page is inserted at index pi, which pushes the old page to
                        // pi + 1, where it is deleted. For pi = 2, the new page becomes index 2
                        // and the old page at index 3 is removed.
                        document.InsertPagesFromPdf(sourceDoc._document, "1", pi);
                    }
                }

                // The response is still held by the task in the dictionary, so the reference to
                // the page bytes is cleared here.
                deskewResponse.PdfPageData = null!;

                document.DeletePage(pi + 1);

                var size = document.GetPageSize(pi);
                pdfFileModel.PageModels[pi].Width = size.Width;
                pdfFileModel.PageModels[pi].Height = size.Height;

                lock (report) { report.ProgressIncrement++; }
                progress.Report(report);
                await Task.Yield();
            }

            using (FileStream tempFileStream = File.Open(tempFilePath, FileMode.Create, FileAccess.ReadWrite))
            {
                document.Save(tempFileStream);
            }
        }

        pdfFileModel.MoveTempFileToPath(tempFilePath, pdfFileModel.FullFileName);

        // This is the final per-file step, the +1 in GetNumberOfOperations, and all worker tasks
        // for the file have been awaited by now.
        report.ProgressIncrement++;
        progress.Report(report);
        await Task.Yield();
    }

    /// <summary>
    /// For example, two selected files with 4 and 1 pages to process give (4*3+1) + (1*3+1) = 17.
    /// Each page's three steps are worker start, worker finish, and apply or skip.
    /// </summary>
    public int GetNumberOfOperations(IEnumerable<IFile> files, Pages pagesType, int pageIndex = 0)
    {
        int count = 0;
        foreach (var file in files.Where(f => f.IsSelected))
        {
            var pageIndicesToProcess = pagesType.GetPageIndicesToProcess(file.NumPages, pageIndex);
            count += (pageIndicesToProcess.Count() * 3) + 1;
        }

        return count;

    }
}
