/*
 * Edits PDF files on disk with PdfiumLight and keeps each file model's PageModels list in step
 * with the document. Most page edits follow one sequence: open the document, change pages, save to
 * the model's temp file, move that file over the original with MoveTempFileToPath, then insert,
 * remove or reorder page models. Every page-model change ends in ResetFoldOuts, which reapplies
 * fold-out types by page index and writes the fold-out list to file metadata. The class also
 * creates new files from a blank page or a canvas template, splits a file into part files, and
 * builds tacet sheets while renaming existing files.
 */
using System.Collections.ObjectModel;
using PdfiumLight;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Infrastructure.Helpers;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Metadata;
using rallezo.Services.Metadata.Models;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using SkiaSharp;

namespace rallezo.Services.Pdf;

/// <summary>
/// Holds no per-file state; everything it changes lives on the file models passed in and on the
/// files they point to.
/// </summary>
public class PdfDocumentService : IPdfDocumentService
{
    private readonly IPdfDrawingService _pdfDrawingService;
    private readonly IEditorService _editorService;
    private readonly IMetadataService _metadataService;
    private readonly IFileService _fileService;

    public PdfDocumentService(IPdfDrawingService pdfDrawingService, IEditorService editorService, IMetadataService metadataService, IFileService fileService)
    {
        _pdfDrawingService = pdfDrawingService;
        _editorService = editorService;
        _metadataService = metadataService;
        _fileService = fileService;
    }

    /// <summary>
    /// Works in two passes. The first adds a blank page, saves it and inserts its page model. The
    /// second reopens the saved file and draws the template's canvas objects onto that page. When
    /// create is true a new document is opened and the caller's width and height are used.
    /// Otherwise the new page takes the size of the page before it.
    /// </summary>
    public async Task AddNewPageFromCanvasTemplateAsync(IFile fileModel, CanvasTemplateModel canvasTemplateModel, int newPageIndex = 1, bool create = false, double width = 0, double height = 0)
    {
        if (fileModel is not PDFFileModel pdfFileModel)
        {
            throw new ArgumentServiceException("FileMustBePdf", "fileModel");
        }

        // A new document has no earlier page to copy a size from, so a zero in either dimension is
        // rejected.
        if (create && (width == 0 || height == 0))
        {
            throw new ArgumentServiceException("HeightAndWidthMustBeProvidedWhenCreating");
        }

        string tempFilePath = pdfFileModel.TempFullFileName;
        Size size = new Size();
        using (var document = new PdfDocument(pdfFileModel.FullFileName, null, create))
        {
            double pageWidth = width;
            double pageHeight = height;

            if (!create)
            {
                // Index 0 copies the size of the current first page. Index 3 copies page 2, the
                // page that will sit just before the new one.
                int oldPageIndex = newPageIndex == 0 ? 0 : newPageIndex - 1;
                var oldPageSize = document.GetPageSize(oldPageIndex);
                pageWidth = oldPageSize.Width;
                pageHeight = oldPageSize.Height;
            }

            document.NewPage(newPageIndex, pageWidth, pageHeight);

            // The save goes to the temp path, and that path is moved over FullFileName only after
            // this using block has disposed the document.
            using (var tempFileStream = System.IO.File.Open(tempFilePath, System.IO.FileMode.Create,
                       System.IO.FileAccess.ReadWrite))
            {
                document.Save(tempFileStream);
            }

            // The size is read back from the document rather than taken from pageWidth and
            // pageHeight, so the page model gets the size the document actually holds.
            var pageSize = document.GetPageSize(newPageIndex);
            size.Width = pageSize.Width;
            size.Height = pageSize.Height;
        }

        pdfFileModel.MoveTempFileToPath(tempFilePath, pdfFileModel.FullFileName);
        // Suppression stays on through the drawing pass and the Version bump. AddPageModel gets
        // false so it does not switch notifications back on halfway through.
        pdfFileModel.PageModels.SupressNotification = true;
        AddPageModel(pdfFileModel, size, newPageIndex, false);

        using (var document = new PdfDocument(pdfFileModel.FullFileName))
        {
            foreach (var canvasObject in canvasTemplateModel.CanvasObjects)
            {
                // The page range is 1-based text. A new page at index 0 becomes "1", and one at
                // index 4 becomes "5".
                canvasObject.SpecifiedPageRange = (newPageIndex + 1).ToString();
                canvasObject.SpecifiedFullFileName = pdfFileModel.FullFileName;
            }

            var pageTextCanvasObjects =
                await _pdfDrawingService.GetPageCanvasObjectModelsForFile(pdfFileModel,
                    canvasTemplateModel.CanvasObjects, 0, 1);

            _pdfDrawingService.DrawPageCanvasObjectsToPdfDocument(document, pageTextCanvasObjects);

            using (var tempFileStream = System.IO.File.Open(tempFilePath, System.IO.FileMode.Create,
                       System.IO.FileAccess.ReadWrite))
            {
                document.Save(tempFileStream);
            }
        }

        pdfFileModel.MoveTempFileToPath(tempFilePath, pdfFileModel.FullFileName);
        // The new page model is marked as changed once the drawn file is in place, and only then
        // are notifications turned back on.
        pdfFileModel.PageModels[newPageIndex].Version++;
        pdfFileModel.PageModels.SupressNotification = false;
    }

    /// <summary>
    /// Requires an existing file, since the document is opened with create set to false. The page
    /// is built by AddPageToDocumentFromImage, and the file and page model are then updated the
    /// same way as for other edits.
    /// </summary>
    public void AddNewPageFromImage(IFile fileModel, Stream imageStream, ImagePageSize imagePageSize, int newPageIndex = 1, bool isTiff = false)
    {
        if (fileModel is not PDFFileModel pdfFileModel)
        {
            throw new ArgumentServiceException("FileMustBePdf", "fileModel");
        }

        string tempFilePath = pdfFileModel.TempFullFileName;
        Size size = new Size();

        using (var document = new PdfDocument(pdfFileModel.FullFileName, null, false))
        {
            AddPageToDocumentFromImage(document, imageStream, imagePageSize, newPageIndex, isTiff);
            
            using (var tempFileStream = System.IO.File.Open(tempFilePath, System.IO.FileMode.Create,
                       System.IO.FileAccess.ReadWrite))
            {
                document.Save(tempFileStream);
            }

            var pageSize = document.GetPageSize(newPageIndex);
            size.Width = pageSize.Width;
            size.Height = pageSize.Height;
        }

        pdfFileModel.MoveTempFileToPath(tempFilePath, pdfFileModel.FullFileName);
        AddPageModel(pdfFileModel, size, newPageIndex);
    }

    /// <summary>
    /// Places a decoded image on a new page at newPageIndex. The caller owns the document and is
    /// responsible for saving it.
    /// </summary>
    public void AddPageToDocumentFromImage(PdfiumLight.PdfDocument document, Stream imageStream, ImagePageSize imagePageSize, int newPageIndex = 1, bool isTiff = false)
    {
        using (SKBitmap bitmap = SkBitmapHelpers.GetBitmapFromStream(imageStream, isTiff))
        {
            // A null bitmap means the stream could not be decoded as an image.
            if (bitmap == null)
            {
                throw new ArgumentServiceException("FileMustBeImage");
            }
            
            // Pixels are converted to points at 96 per inch. For example, 960 × 1440 px becomes
            // 720 × 1080 pt.
            double width = bitmap.Width * 72.0 / 96.00;
            double height = bitmap.Height * 72.0 / 96.00;
            double pageWidth = width;
            double pageHeight = height;

            // In A4Page mode the page copies the size of the page before it, the same way as the
            // canvas-template path, and the image is then scaled by FitToPage. In any other mode
            // the page takes the image's own point size.
            bool isAFourPage = imagePageSize == ImagePageSize.A4Page;
            if (isAFourPage)
            {
                int oldPageIndex = newPageIndex == 0 ? 0 : newPageIndex - 1;
                var oldPageSize = document.GetPageSize(oldPageIndex);
                pageWidth = oldPageSize.Width;
                pageHeight = oldPageSize.Height;
            }

            document.NewPage(newPageIndex, pageWidth, pageHeight);
            using (var page = document.GetPage(newPageIndex))
            {
                if (isAFourPage)
                {
                    (width, height) = page.FitToPage(width, height);
                }

                // The image rectangle is placed through the drawing service's GetPosition for
                // origin 0,0 at the final width and height.
                var position = _pdfDrawingService.GetPosition(page, 0f, 0f, (float)width, (float)height);
                page.AddImage(bitmap, position.X, position.Y, width, height);
            }
        }
    }
    
    /// <summary>
    /// The caller chooses the page size here. The bitmap is decoded only to read its pixel
    /// dimensions, and it is disposed before the page is built. Unlike the other overload,
    /// FitToPage receives pixel dimensions, not points.
    /// </summary>
    public void AddPageToDocumentFromImage(PdfiumLight.PdfDocument document, Stream imageStream, double pageWidth, double pageHeight, int newPageIndex, bool isTiff)
    {
        int imageWidth = 0;
        int imageHeight = 0;
        using (SKBitmap bitmap = SkBitmapHelpers.GetBitmapFromStream(imageStream, isTiff))
        {
            if (bitmap == null)
            {
                throw new ArgumentServiceException("FileMustBeImage");
            }
            
            imageWidth = bitmap.Width;
            imageHeight = bitmap.Height;
        }
        // Decoding has moved the stream forward. AddImage reads the raw stream again, so it must
        // be rewound, which means the stream has to be seekable.
        imageStream.Position = 0;
        document.NewPage(newPageIndex, pageWidth, pageHeight);
        using (var page = document.GetPage(newPageIndex))
        {
            (double width, double height) = page.FitToPage(imageWidth, imageHeight);
            var position = _pdfDrawingService.GetPosition(page, 0f, 0f, (float)width, (float)height);
            page.AddImage(imageStream, position.X, position.Y, width, height);
        }
    }

    /// <summary>
    /// The page model is inserted at pageIndex, with the size read from the document at that same
    /// index after duplication.
    /// </summary>
    public void DuplicatePage(IFile fileModel, int pageIndex)
    {
        if (fileModel is not PDFFileModel pdfFileModel)
        {
            throw new ArgumentServiceException("FileMustBePdf", "fileModel");
        }

        string tempFilePath = pdfFileModel.TempFullFileName;
        Size size = new Size();

        using (var document = new PdfDocument(pdfFileModel.FullFileName))
        {
            document.DuplicatePage(pageIndex);

            using (var tempFileStream = System.IO.File.Open(tempFilePath, System.IO.FileMode.Create,
                       System.IO.FileAccess.ReadWrite))
            {
                document.Save(tempFileStream);
            }

            var pageSize = document.GetPageSize(pageIndex);
            size.Width = pageSize.Width;
            size.Height = pageSize.Height;
        }

        pdfFileModel.MoveTempFileToPath(tempFilePath, pdfFileModel.FullFileName);
        AddPageModel(pdfFileModel, size, pageIndex);
    }

    /// <summary>
    /// The same indices are passed to the document and to DeletePageModels, so both drop the same
    /// pages.
    /// </summary>
    public void DeletePages(IFile fileModel, IEnumerable<int> pageIndices)
    {
        if (fileModel is not PDFFileModel pdfFileModel)
        {
            throw new ArgumentServiceException("FileMustBePdf", "fileModel");
        }

        string tempFilePath = pdfFileModel.TempFullFileName;

        using (var document = new PdfDocument(pdfFileModel.FullFileName))
        {
            document.DeletePages(pageIndices);

            using (var tempFileStream = System.IO.File.Open(tempFilePath, System.IO.FileMode.Create,
                       System.IO.FileAccess.ReadWrite))
            {
                document.Save(tempFileStream);
            }
        }

        pdfFileModel.MoveTempFileToPath(tempFilePath, pdfFileModel.FullFileName);
        DeletePageModels(pdfFileModel, pageIndices);
    }

    /// <summary>
    /// MovePageModels reorders the model list with the same indices and target, and it also bumps
    /// each page's FoldOutVersion.
    /// </summary>
    public void MovePages(IFile fileModel, IEnumerable<int> pageIndices, int targetPageIndex)
    {
        if (fileModel is not PDFFileModel pdfFileModel)
        {
            throw new ArgumentServiceException("FileMustBePdf", "fileModel");
        }

        string tempFilePath = pdfFileModel.TempFullFileName;

        using (var document = new PdfDocument(pdfFileModel.FullFileName))
        {
            document.MovePages(pageIndices, targetPageIndex);

            using (var tempFileStream = System.IO.File.Open(tempFilePath, System.IO.FileMode.Create,
                       System.IO.FileAccess.ReadWrite))
            {
                document.Save(tempFileStream);
            }
        }

        pdfFileModel.MoveTempFileToPath(tempFilePath, pdfFileModel.FullFileName);
        MovePageModels(pdfFileModel, targetPageIndex, pageIndices);
    }

    /// <summary>
    /// Copies the listed source pages into the target at targetPageIndex. Only the target file is
    /// rewritten, and the source file stays unchanged.
    /// </summary>
    public void InsertPages(IFile sourceFileModel, IFile targetFileModel, IEnumerable<int> pageIndices,
        int targetPageIndex)
    {
        if (sourceFileModel is not PDFFileModel sourcePdfFileModel)
        {
            throw new ArgumentServiceException("FileMustBePdf", "sourceFileModel");
        }

        if (targetFileModel is not PDFFileModel targetPdfFileModel)
        {
            throw new ArgumentServiceException("FileMustBePdf", "targetFileModel");
        }

        string tempFilePath = targetPdfFileModel.TempFullFileName;
        // The indices are turned into a range string for InsertPagesFromPdf.
        string pageRange =
            rallezo.Infrastructure.Helpers.PageRangeHelper.GetPageRangeFromPageIndices(pageIndices);
        List<Size> sizes = new List<Size>();

        using (var targetDocument = new PdfDocument(targetPdfFileModel.FullFileName))
        using (var sourceDocument = new PdfDocument(sourcePdfFileModel.FullFileName))
        {
            // The source's underlying _document handle is passed to InsertPagesFromPdf.
            targetDocument.InsertPagesFromPdf(sourceDocument._document, pageRange!, targetPageIndex);

            using (var tempFileStream = System.IO.File.Open(tempFilePath, System.IO.FileMode.Create,
                       System.IO.FileAccess.ReadWrite))
            {
                targetDocument.Save(tempFileStream);
            }

            // One size is read per index, starting at the insertion point. For target 2 with three
            // indices, pages 2, 3 and 4 are read.
            for (int i = targetPageIndex; i < targetPageIndex + pageIndices.Count(); i++)
            {
                var pageSize = targetDocument.GetPageSize(i);
                var size = new Size(pageSize.Width, pageSize.Height);
                sizes.Add(size);
            }
        }

        targetPdfFileModel.MoveTempFileToPath(tempFilePath, targetPdfFileModel.FullFileName);
        AddPageModels(targetPdfFileModel, sizes, targetPageIndex);
    }

    /// <summary>
    /// Writes each range to its own "-Part-n" file next to the source, numbered from 1, then
    /// deletes the source file. An existing part file is truncated and written over through Create.
    /// </summary>
    public List<string> SplitFile(IFile sourceFileModel, IEnumerable<int> startPageIndices)
    {
        // The source is removed only after the part-writing loop ends and its document is
        // disposed. The returned paths are in part order.
        if (sourceFileModel is not PDFFileModel sourcePdfFileModel)
        {
            throw new ArgumentServiceException("FileMustBePdf", "sourceFileModel");
        }

        List<string> paths = [];
        // With no start indices this gives one range, "1-NumPages", so a single part holds the
        // whole file.
        List<string> splitRanges = GetPageRangeStrings(startPageIndices, sourceFileModel.NumPages);

        using (var sourceDocument = new PdfiumLight.PdfDocument(sourcePdfFileModel.FullFileName))
        {
            foreach (var (range, i) in splitRanges.Select((value, i) => (value, i)))
            {
                string partFilePath = GetPartFileName(sourceFileModel, i + 1);
                // Each part starts as a new, empty document, and its range is inserted at position
                // 0.
                using (var targetDocument = new PdfiumLight.PdfDocument(partFilePath, null, true))
                {
                    targetDocument.InsertPagesFromPdf(sourceDocument._document, range, 0);

                    using (var tempFileStream = System.IO.File.Open(partFilePath, System.IO.FileMode.Create,
                               System.IO.FileAccess.ReadWrite))
                    {
                        targetDocument.Save(tempFileStream);
                    }
                }

                paths.Add(partFilePath);
            }
        }

        if (System.IO.File.Exists(sourceFileModel.FullFileName))
        {
            System.IO.File.Delete(sourceFileModel.FullFileName);
        }
        return paths;
    }

    /// <summary>
    /// For example, folder "scores", name "Horn" and extension ".pdf" with number 2 give
    /// scores/Horn-Part-2.pdf.
    /// </summary>
    private static string GetPartFileName(IFile file, int number)
    {
        return System.IO.Path.Combine(file.FilePath,
            $"{file.FileName}-Part-{number}{file.FileExtension}");
    }

    /// <summary>
    /// Turns 0-based split starts into 1-based range strings. Each start closes the previous range
    /// one page before it. For starts {2, 5} with 8 pages, the 1-based starts are 3 and 6, giving
    /// "1-2", "3-5" and "6-8".
    /// </summary>
    public static List<string> GetPageRangeStrings(IEnumerable<int> startPageIndices, int totalPages)
    {
        // The indices are sorted first, so the caller may pass them in any order.
        var startIndicesList = startPageIndices.OrderBy(x => x).Select(s => s + 1).ToList();
        var result = new List<string>();

        if (startIndicesList.Count == 0)
        {
            result.Add($"1-{totalPages}");
            return result;
        }

        int currentStart = 1;

        for (int i = 0; i < startIndicesList.Count; i++)
        {
            int currentEnd = startIndicesList[i] - 1;

            // A range of one page is written as a single number. For start {1} with 4 pages, the
            // first range is "1".
            if (currentStart == currentEnd)
            {
                result.Add($"{currentStart}");
            }
            else
            {
                result.Add($"{currentStart}-{currentEnd}");
            }

            currentStart = currentEnd + 1;
        }

        // The last range always runs to totalPages.
        result.Add($"{currentStart}-{totalPages}");

        return result;
    }
    
    /// <summary>
    /// Fold-outs are captured before the removal. They keep their stored PageIndex, so
    /// ResetFoldOuts reapplies each type to whichever page now sits at that index.
    /// </summary>
    private void DeletePageModels(IFile fileModel, IEnumerable<int> pageIndices)
    {
        FoldOutPageModel[] foldOutPageModels = fileModel.FoldOutPageModels.ToArray();
        fileModel.PageModels.SupressNotification = true;
        fileModel.PageModels.RemoveAllAt(pageIndices);
        ResetFoldOuts(fileModel, foldOutPageModels);
        fileModel.PageModels.SupressNotification = false;
    }

    /// <summary>
    /// Unlike the other page-model updates, this one does not suppress notifications. It passes
    /// true so that every page's FoldOutVersion is bumped after the reorder.
    /// </summary>
    private void MovePageModels(IFile fileModel, int targetPageIndex, IEnumerable<int> pageIndices)
    {
        FoldOutPageModel[] foldOutPageModels = fileModel.FoldOutPageModels.ToArray();
        fileModel.PageModels.MoveAll(targetPageIndex, pageIndices);
        ResetFoldOuts(fileModel, foldOutPageModels, true);
    }

    /// <summary>
    /// Inserts the models one after another from targetPageIndex, so sizes must be in page order.
    /// </summary>
    private void AddPageModels(IFile fileModel, IEnumerable<Size> sizes, int targetPageIndex)
    {
        FoldOutPageModel[] foldOutPageModels = fileModel.FoldOutPageModels.ToArray();
        int index = targetPageIndex;

        fileModel.PageModels.SupressNotification = true;

        foreach (var size in sizes)
        {
            var pageModel = new PageModel() { Width = size.Width, Height = size.Height };
            fileModel.PageModels.Insert(index, pageModel);
            index++;
        }

        ResetFoldOuts(fileModel, foldOutPageModels);

        fileModel.PageModels.SupressNotification = false;
    }

    /// <summary>
    /// Pass false when the caller has already set SupressNotification and needs it to stay on after
    /// this call.
    /// </summary>
    private void AddPageModel(IFile fileModel, Size size, int pageIndex, bool toggleNotificationSupression = true)
    {
        FoldOutPageModel[] foldOutPageModels = fileModel.FoldOutPageModels.ToArray();

        var pageModel = new PageModel() { Width = size.Width, Height = size.Height };

        if (toggleNotificationSupression)
        {
            fileModel.PageModels.SupressNotification = true;
        }

        fileModel.PageModels.Insert(pageIndex, pageModel);
        ResetFoldOuts(fileModel, foldOutPageModels);

        if (toggleNotificationSupression)
        {
            fileModel.PageModels.SupressNotification = false;
        }
    }

    /// <summary>
    /// Visits every page. A page whose index matches a fold-out's PageIndex gets that fold-out's
    /// type, and every other page is set to None. Each page scans the whole fold-out list.
    /// </summary>
    private void ResetFoldOuts(IFile fileModel, IEnumerable<FoldOutPageModel> foldOutPageModels,
        bool triggerPageSpreadUpdate = false)
    {
        foreach (var (PageModel, PageIndex) in fileModel.PageModels.Select((PageModel, PageIndex) => (PageModel, PageIndex)))
        {
            var foldOutPageModel = foldOutPageModels.FirstOrDefault(fpm => fpm.PageIndex == PageIndex);
            if (foldOutPageModel != null)
            {
                PageModel.FoldOutPageType = foldOutPageModel.PageType;
            }
            else
            {
                PageModel.FoldOutPageType = FoldOutPageType.None;
            }

            if (triggerPageSpreadUpdate)
            {
                PageModel.FoldOutVersion++;
            }
        }

        // The file's current FoldOutPageModels is written here, not the snapshot passed in.
        var array = fileModel.FoldOutPageModels.ToArray();
        _metadataService.WriteMetadataProperty(fileModel, "rallezo:foldouts", array);
    }

    /// <summary>
    /// Builds a one-page document and saves it straight to path, with no temp move. The page model
    /// is added while the document is still open.
    /// </summary>
    public PDFFileModel CreateNewFileWithBlankPage(string path, double width, double height)
    {
        var fileModel = new PDFFileModel(path);
        var size = new Size(width, height);

        using (var document = new PdfDocument(path, null, true))
        {
            using (var page = document.NewPage(0, width, height))
            {
                using (var tempFileStream = System.IO.File.Open(path, System.IO.FileMode.Create,
                           System.IO.FileAccess.ReadWrite))
                {
                    document.Save(tempFileStream);
                }
            }

            AddPageModel(fileModel, size, 0);
        }

        return fileModel;
    }

    /// <summary>
    /// Null metadata text fields become empty strings in the work details. A missing template
    /// throws only after metadata has already been written.
    /// </summary>
    public async Task<PDFFileModel> CreateNewFileWithTemplatePage(string path, FileMetadataModel metadata,
        double width, double height, Guid templateId)
    {
        PDFFileModel fileModel = new PDFFileModel(path);
        WorkModel workDetails = new WorkModel()
        {
            ComposerFirstName = metadata.ComposerFirstName ?? "",
            ComposerLastName = metadata.ComposerLastName ?? "",
            ArrangerFirstName = metadata.ArrangerFirstName ?? "",
            ArrangerLastName = metadata.ArrangerLastName ?? "",
            OrchestratorFirstName = metadata.OrchestratorFirstName ?? "",
            OrchestratorLastName = metadata.OrchestratorLastName ?? "",
            Title = metadata.Title ?? "",
            Edition = metadata.Edition ?? ""
        };
        fileModel.WorkDetails = workDetails;
        fileModel.PartInstruments = metadata.PartInstruments;
        fileModel.PartAbbreviations = metadata.PartAbbreviations;
        fileModel.PlayerWithinOrchestraIndex = metadata.PlayerWithinOrchestraIndex;
        fileModel.PlayerWithinSectionIndex = metadata.PlayerWithinSectionIndex;
        fileModel.SectionDetails = await _fileService.GetSectionPrintSettingsFromFileNameAsync(metadata, fileModel);

        _metadataService.WriteMetadataProperties(metadata, fileModel);
        var canvasTemplateModel = await _editorService.GetCanvasTemplateAsync(templateId);
        if (canvasTemplateModel == null)
        {
            throw new ArgumentServiceException("CouldNotGetCanvasTemplateForTemplateId", templateId.ToString());
        }

        // Index 0 with create set to true opens a new document at path and uses the given width
        // and height for the page.
        await AddNewPageFromCanvasTemplateAsync(fileModel, canvasTemplateModel, 0, true, width, height);
        // Metadata is written again after the page step, which replaced the file at path twice
        // through the temp move.
        _metadataService.WriteMetadataProperties(metadata, fileModel);

        return fileModel;
    }
    
    /// <summary>
    /// Walks newFiles in order. Tacet entries get a new file built from the tacet template. Every
    /// other entry takes the next file from files, in order, and renames it on disk. There must be
    /// at least as many entries in files as non-tacet entries. Progress is reported once per entry.
    /// </summary>
    public async Task<IEnumerable<FileModel>> GenerateTacetSheetsAsync(ObservableCollection<FileModel> files, IEnumerable<FileNameAndMetadataModel> newFiles, string folderPath, double width, double height, ProgressReportModel report, IProgress<ProgressReportModel> progress)
    {
        int fileIndex = 0;
        List<FileModel> updatedFiles = new List<FileModel>();
        foreach (var newFile in newFiles)
        {
            // The output name always gets a .pdf extension, whatever the original file's extension
            // was.
            var path = Path.Combine(folderPath, newFile.FileName + ".pdf");
            FileModel pdfFileModel;

            if (newFile.Metadata.IsTacet.GetValueOrDefault())
            {
                pdfFileModel = await CreateNewFileWithTemplatePage(path, newFile.Metadata, width, height, DefaultCanvasTemplateSettings.TacetSheetCanvasTemplateId);
                await _fileService.PopulatePropertiesAndSetPrintDefaultsAsync(pdfFileModel);
                pdfFileModel.IsSelected = true;
            }
            else
            {
                // fileIndex advances only on non-tacet entries, so tacet sheets do not use up
                // existing files.
                pdfFileModel = files[fileIndex];
                // File.Move throws if a file already exists at path.
                File.Move(pdfFileModel.FullFileName, path);
                pdfFileModel.FileName = newFile.FileName;
                fileIndex++;
            }

            updatedFiles.Add(pdfFileModel);
            
            report.ProgressIncrement++;
            progress.Report(report);
            // Each progress report is followed by a 1 ms await, which briefly releases the calling
            // thread.
            await Task.Delay(1);
        }

        return updatedFiles;
    }
}
