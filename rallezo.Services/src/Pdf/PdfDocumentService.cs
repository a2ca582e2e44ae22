/*
 * Changes PDF files on disk and then mirrors each change into the file model's in-memory page
 * list. Every editing operation follows the same order. It snapshots the fold-out markings on the
 * UI thread, opens the document, changes it, saves to a temp file and reads the page count. After
 * the document is closed, SaveWithFoldOuts re-anchors the fold-outs, writes them into the temp
 * file and replaces the original. Only then are the page models changed on the UI thread, with
 * notifications suppressed. Insert, split and template drawing also carry the saved canvas-object
 * store along, so drawn objects keep following the pages they were tagged on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Infrastructure.Helpers;
using rallezo.Services.Editor.Models;
using rallezo.Services.Editor.SavedObjects;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Metadata.Models;
using rallezo.Services.Printing;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using PdfiumLight;
using SkiaSharp;

namespace rallezo.Services.Pdf
{
    /// <summary>
    /// Pdf Service Class for basic pdf operations
    /// </summary>
    /// <remarks>
    /// Makes use of the PdfDrawingService, the editor service and the metadata service
    /// for managing pdf documents open in the program.
    /// Can be used to add pages, set page orders, save and export existing files
    /// </remarks>
    public partial class PdfDocumentService : IPdfDocumentService
    {
        /// <summary>
        /// Draws canvas objects onto PDF pages and gives image positions on a page.
        /// </summary>
        private readonly IPdfDrawingService _pdfDrawingService;
        private readonly Canvas.IEditorService _editorService;
        /// <summary>
        /// Writes metadata properties, including the fold-out list, into the temp file before it
        /// replaces the original.
        /// </summary>
        private readonly Metadata.IMetadataService _metadataService;
        private readonly FileNaming.IFileService _fileService;
        /// <summary>
        /// Every change to page models and fold-outs goes through this, because those models live
        /// on the UI thread.
        /// </summary>
        private readonly Helpers.IUiThread _uiThread;
        /// <summary>
        /// Only used when tacet sheet generation reopens a moved file and builds its page models.
        /// </summary>
        private readonly IPdfInitialisationService _pdfInitialisationService;

        /// <summary>
        /// The last two dependencies are optional: without a UI thread the shared InlineUiThread
        /// instance is used, and without an initialisation service one is built with two null
        /// arguments.
        /// </summary>
        public PdfDocumentService(IPdfDrawingService pdfDrawingService, Canvas.IEditorService editorService, Metadata.IMetadataService metadataService, FileNaming.IFileService fileService, Helpers.IUiThread? uiThread = null, IPdfInitialisationService? pdfInitialisationService = null)
        {
            _pdfDrawingService = pdfDrawingService;
            _editorService = editorService;
            _metadataService = metadataService;
            _fileService = fileService;
            // Every later _uiThread.Run call depends on this never being null.
            _uiThread = uiThread ?? InlineUiThread.Instance;
            _pdfInitialisationService = pdfInitialisationService ?? new PdfInitialisationService(null, null);
        }

        /// <summary>
        /// Adds a new blank page to an existing PDF file, or create a new file with a blank page if it is empty using the fileModel as the file model.
        /// </summary>
        /// <param name="fileModel">The file model</param>
        /// <param name="canvasTemplateModel">The canvas template to do default drawing on new pages</param>
        /// <param name="newPageIndex">The index at which the new page is added.</param>
        /// <param name="create">If true create a new document instead of opening an existing one.</param>
        /// <param name="width">Set a width for the new document (point)</param>
        /// <param name="height">Set a height for the new document. (point)</param>
        public async Task AddNewPageFromCanvasTemplateAsync(IFile fileModel, CanvasTemplateModel canvasTemplateModel, int newPageIndex = 1, bool create = false, double width = 0, double height = 0)
        {
            // Only PDFFileModel is accepted, since the page list, password and saved-object store
            // all come from it; any other IFile is rejected with a message key and the parameter
            // name.
            if (fileModel is not PDFFileModel pdfFileModel)
                throw new ArgumentServiceException("FileMustBePdf", [nameof(fileModel)]);

            // A new document has no existing page to copy a size from, so both dimensions must be
            // given; a zero in either one is rejected.
            if (create && (width == 0 || height == 0))
                throw new ArgumentServiceException("HeightAndWidthMustBeProvidedWhenCreating", []);

            // The same temp path is used twice: first for the inserted blank page, then again for
            // the page with the template drawn on it.
            var tempFilePath = FileAccessRetry.TempPathFor(pdfFileModel.FullFileName);

            // Store new page size and new PageCount for updating the pdfFileModel
            Size size = new();
            // A brand-new file has no fold-outs to carry over. For an existing file they are
            // captured before the rewrite so SaveWithFoldOuts can shift them to where the pages
            // now sit.
            var foldOutsBefore = create
                ? Array.Empty<rallezo.Services.FileNaming.Models.FoldOutPageModel>()
                : FoldOutsNow(pdfFileModel);

            // Open existing file or create a new one
            int pageCount = 0;
            // The third argument decides whether the path is created as a new document or opened
            // as an existing one.
            using (var document = new PdfDocument(fileModel.FullFileName, fileModel.Password, create))
            {
                // These start as the caller's size and are only kept when creating; otherwise they
                // are overwritten from an existing page below.
                double pageWidth = width;
                double pageHeight = height;

                // Existing average pdf page size if the document is not being created new
                if (!create)
                {
                    // The new page copies the size of the page just before its insertion point, or
                    // of the current first page when inserting at 0. For example, newPageIndex 3
                    // takes page 2's size.
                    int oldPageIndex = newPageIndex == 0 ? 0 : newPageIndex - 1;
                    var oldPageSize = document.GetPageSize(oldPageIndex);
                    pageWidth = oldPageSize.Width;
                    pageHeight = oldPageSize.Height;
                }

                // Add a new page at the right index
                document.NewPage(newPageIndex, pageWidth, pageHeight);

                // Save as a temp file first because you can't write to the same file you are reading
                // and that would just write the unchanged document anyway
                FileAccessRetry.WriteTempFile(tempFilePath, dest => document.Save(dest));

                // Get the total pages for the document
                pageCount = document.PageCount();

                // The size is read back from the inserted page itself, so the page model matches
                // exactly what the document now holds.
                var pageSize = document.GetPageSize(newPageIndex);

                // Store new page for adding a page model afterward
                size.Width = pageSize.Width;
                size.Height = pageSize.Height;
            }

            // Saving with foldouts must follow closing pdf
            // Save with foldouts (mostly update them)
            var pageTypes = SaveWithFoldOuts(pdfFileModel, tempFilePath, foldOutsBefore, pageCount);

            // Add a Page Model to the PdfFileLabelModel on UI thread
            _uiThread.Run(() =>
            {
                // Suppress collection changed notification, initialising the 
                // canvas will draw the "default" text boxes for each page
                pdfFileModel.PageModels.SupressNotification = true;
                // Suppression is switched on here and deliberately left on (toggle false) until
                // the finally block below. This way the page only shows once the template objects
                // have been drawn.
                AddPageModel(pdfFileModel, size, newPageIndex, pageTypes, toggleNotificationSupression: false);
            });

            // Track whether the template actually landed on the page. When it
            // hasn't, the page-model version bump below is skipped too.
            bool drawnOnPage = false;
            // Whatever fails in here, the finally block still lifts the notification suppression
            // that was set just above.
            try
            {
                // Carry over the objects the previous document kept there, and record
                // the template's own as saved on the file now being written.
                SavedCanvasObjects.Store previous = SavedCanvasObjects.Read(pdfFileModel);
                var drawn = new List<CanvasObjectModel>();

                // Draw the new page from canvas template
                var templateObjects = canvasTemplateModel.CanvasObjects.ToList();
                // The IDs tagged into the document after drawing; SavedCanvasObjects.Updated uses
                // them to decide which saved objects remain on file.
                IReadOnlySet<Guid> tagged;
                // The file is reopened because SaveWithFoldOuts has already replaced it with the
                // version that contains the new page.
                using (var document = new PdfDocument(pdfFileModel.FullFileName, pdfFileModel.Password, create: false))
                {
                    // Each template object gets a fresh ID and is bound to this file and to the
                    // new page. Otherwise repeated use of one template would give several pages
                    // objects with the same ID.
                    foreach (var canvasObject in templateObjects)
                    {
                        canvasObject.Id = Guid.NewGuid();
                        // The page range is 1-based text, so newPageIndex 0 becomes "1" and
                        // newPageIndex 4 becomes "5".
                        canvasObject.SpecifiedPageRange = (newPageIndex + 1).ToString();
                        canvasObject.SpecifiedFullFileName = pdfFileModel.FullFileName;
                    }
                    var pageTextCanvasObjects = (await _pdfDrawingService.GetPageCanvasObjectModelsForFile(pdfFileModel, templateObjects, 0, 1)).ToList();
                    // The objects are drawn into the open document and only written out by the
                    // temp save below.
                    _pdfDrawingService.DrawPageCanvasObjectsToPdfDocument(document, pageTextCanvasObjects);
                    tagged = SavedCanvasObjects.ReadTags(document).Keys.ToHashSet();

                    // Only the template objects that were actually drawn are recorded
                    var drawnIds = pageTextCanvasObjects.Select(o => o.ObjectId).OfType<Guid>().ToHashSet();
                    // Template objects that produced no drawn page object (their ObjectId does not
                    // match) are left out of the saved store.
                    drawn.AddRange(templateObjects.Where(o => drawnIds.Contains(o.Id)));

                    FileAccessRetry.WriteTempFile(tempFilePath, dest => document.Save(dest));
                }

                // This second replace makes the drawn page the file on disk; the store is updated
                // after it so it describes the file as it now is.
                FileAccessRetry.ReplaceFile(tempFilePath, pdfFileModel.FullFileName);

                // No IDs are passed as removed; the newly drawn objects are added and matched
                // against the tags actually found in the document.
                SavedCanvasObjects.Store store = SavedCanvasObjects.Updated(previous, new HashSet<Guid>(), drawn, tagged, pdfFileModel.FullFileName);
                // A file that never had a store is only given one when there is something in it,
                // so an empty store is never written to a fresh file.
                if (previous != null || store.Objects.Count > 0)
                    SavedCanvasObjects.Write(pdfFileModel, store);

                // This is only reached when drawing, saving and writing the store all succeeded.
                drawnOnPage = true;
            }
            finally
            {
                // This runs on success and on failure, so the page list is never left with
                // notifications suppressed.
                _uiThread.Run(() =>
                {
                    // The bump makes the host re-render the new page
                    if (drawnOnPage)
                        pdfFileModel.PageModels[newPageIndex].Version++;

                    // Lifting suppression last means the inserted model and its version bump reach
                    // the UI together.
                    pdfFileModel.PageModels.SupressNotification = false;
                });
            }
        }

        /// <summary>
        /// Adds a new page to an existing file, or create a new file with a page containing an image, using the fileModel as the file model.
        /// </summary>
        /// <param name="fileModel">The file model.</param>
        /// <param name="imageStream">The image stream to draw as the page.</param>
        /// <param name="imagePageSize">The page size for the new page</param>
        /// <param name="newPageIndex">The index at which the new page is added.</param>
        /// <param name="isTiff">Is the image stream a tif.</param>
        public void AddNewPageFromImage(IFile fileModel, Stream imageStream, ImagePageSize imagePageSize, int newPageIndex = 1, bool isTiff = false)
        {
            // Same PDFFileModel rule as the template path; an image page can only be added to an
            // existing file, because the document is always opened with create false.
            if (fileModel is not PDFFileModel pdfFileModel)
                throw new ArgumentServiceException("FileMustBePdf", [nameof(fileModel)]);

            var tempFilePath = FileAccessRetry.TempPathFor(pdfFileModel.FullFileName);

            // Store new page size and new PageCount for updating the pdfFileModel
            Size size = new();
            // Fold-outs are snapshotted before the document is touched so they can be re-anchored
            // by value afterwards.
            var foldOutsBefore = FoldOutsNow(pdfFileModel);

            // Open existing file
            int pageCount = 0;
            using (var document = new PdfDocument(pdfFileModel.FullFileName, pdfFileModel.Password, create: false))
            {
                // The page size comes from the image itself or from the preceding page, depending
                // on imagePageSize.
                AddPageToDocumentFromImage(document, imageStream, imagePageSize, newPageIndex, isTiff);

                // Save as a temp file first because you can't write to the same file you are reading
                // and that would just write the unchanged document anyway
                FileAccessRetry.WriteTempFile(tempFilePath, dest => document.Save(dest));

                // Get the total pages for the document
                pageCount = document.PageCount();

                // Read back after insertion because the size is decided inside
                // AddPageToDocumentFromImage.
                var pageSize = document.GetPageSize(newPageIndex);
                size.Width = pageSize.Width;
                size.Height = pageSize.Height;
            }

            // Saving with foldouts must follow closing pdf
            // Save with foldouts (mostly update them)
            var pageTypes = SaveWithFoldOuts(pdfFileModel, tempFilePath, foldOutsBefore, pageCount);

            // Add a Page Model to the PdfFileLabelModel on UI thread
            _uiThread.Run(() => AddPageModel(pdfFileModel, size, newPageIndex, pageTypes));
        }

        /// <summary>
        /// Add a page with an image to the PdfDocument.
        /// </summary>
        /// <param name="document">The pdf document.</param>
        /// <param name="imageStream">The image stream.</param>
        /// <param name="imagePageSize">The image page size.</param>
        /// <param name="newPageIndex">The index of the new page.</param>
        /// <param name="isTiff">Is the image stream a tif image.</param>
        /// <exception cref="ServiceException"></exception>
        public void AddPageToDocumentFromImage(PdfiumLight.PdfDocument document, Stream imageStream, ImagePageSize imagePageSize, int newPageIndex = 1, bool isTiff = false)
        {
            // The bitmap is disposed when the method returns, after AddImage has used it.
            using var image = SkBitmapHelpers.GetBitmapFromStream(imageStream, isTiff);
            // A stream that does not decode into a bitmap is reported as a damaged image file.
            if (image is null)
            {
                throw new ArgumentServiceException("ImageFileDamaged", []);
            }

            // Calculate size from the image dimensions by converting pixel dimensions at various ppi to
            // the point size reference.  96ppi seems to be a common default setting
            var pageWidth = image.Width * 72d / 96d;
            // Pixels become points at an assumed 96 ppi, that is 72/96 = 0.75 points per pixel.
            // For example, an image 1200 × 1600 px becomes a page of 900 × 1200 pt.
            var pageHeight = image.Height * 72d / 96d;

            // Resize the page&image to either page size if required
            double width = pageWidth;
            double height = pageHeight;
            // Only ImagePageSize.FitToPage changes the page size; any other value makes the page
            // exactly the image's point size.
            bool resizeImageRequired = imagePageSize == ImagePageSize.FitToPage;
            if (resizeImageRequired)
            {
                // Get the page width and height of the preceding page of the document
                var pageIndex = newPageIndex == 0 ? 0 : newPageIndex - 1;
                // Index 0 borrows the first page's size; any other index borrows the size of the
                // page just before it.
                var pageSize = document.GetPageSize(pageIndex);
                width = pageSize.Width;
                height = pageSize.Height;
            }

            // Add a new pdf page with width and height
            document.NewPage(newPageIndex, width, height);

            // Add the image to the page
            using (var page = document.GetPage(newPageIndex))
            {
                // The page is already the borrowed size, so the image's point size is fitted into
                // it; without resizing, the image already fills its own page.
                if (resizeImageRequired)
                {
                    // Resize image
                    (pageWidth, pageHeight) = page.FitToPage(pageWidth, pageHeight);
                }

                // Calculate the left top position of the image on the pdf page
                var position = _pdfDrawingService.GetPosition(page, 0, 0, (float)pageWidth, (float)pageHeight);
                // The image is placed at the position GetPosition returns for the fitted size.
                page.AddImage(image, position.X, position.Y, pageWidth, pageHeight);
            }
        }

        /// <summary>
        /// Add a page with an image to an existing PdfDocument without register the PageModel on the UI thread.
        /// </summary>
        /// <param name="document">The pdf document.</param>
        /// <param name="imageStream">The image stream.</param>
        /// <param name="pageWidth">The new page width.</param>
        /// <param name="pageHeight">The new page height.</param>
        /// <param name="newPageIndex">The index of the new page.</param>
        /// <param name="isTiff">Is the image stream a tif image.</param>
        public void AddPageToDocumentFromImage(PdfDocument document, Stream imageStream, double pageWidth, double pageHeight, int newPageIndex, bool isTiff)
        {
            // These hold the pixel size outside the using block, so the bitmap is released before
            // the page is built.
            int imageWidth = 0;
            int imageHeight = 0;
            using (var image = SkBitmapHelpers.GetBitmapFromStream(imageStream, isTiff))
            {
                // An undecodable stream fails here, before any page has been added to the
                // document.
                if (image is null)
                {
                    throw new ArgumentServiceException("ImageFileDamaged", []);
                }

                imageWidth = image.Width;
                imageHeight = image.Height;
            }
            // Decoding moved the stream forward; it is rewound because AddImage reads the same
            // stream again from the start, so the stream must be seekable.
            imageStream.Position = 0;

            // Add a new pdf page with a page width and height
            document.NewPage(newPageIndex, pageWidth, pageHeight);

            // Resize the image
            // Get the size of the image to draw
            using var page = document.GetPage(newPageIndex);
            (double width, double height) = page.FitToPage(imageWidth, imageHeight);

            // Calculate the left top position of the image on the pdf page
            var position = _pdfDrawingService.GetPosition(page, 0, 0, (float)width, (float)height);

            // Add the image to the new page
            page.AddImage(imageStream, position.X, position.Y, width, height);
        }

        /// <summary>
        /// Duplicates the page at the index provided in <see cref="PageModel"/>.
        /// </summary>
        /// <param name="fileModel">The file model.</param>
        /// <param name="pageIndex">The current page index of the <see cref="PageModel"/> to duplicate.</param>
        public void DuplicatePage(IFile fileModel, int pageIndex)
        {
            // A single index is just a one-item batch, so the same ordering and page-model logic
            // apply.
            DuplicatePages(fileModel, new[] { pageIndex });
        }

        /// <summary>
        /// See <see cref="DuplicatePage(IFile, int)"/> for implementation details.
        /// This method duplicates multiple pages at once.
        /// </summary>
        public void DuplicatePages(IFile fileModel, IEnumerable<int> pageIndices)
        {
            // The PDFFileModel check comes first, so nothing is deduplicated or opened for an
            // unsupported file.
            if (fileModel is not PDFFileModel pdfFileModel)
                throw new ArgumentServiceException("FileMustBePdf", [nameof(fileModel)]);

            // Remove duplicated indices, otherwise the list of pages is not tracked properly afterwards
            var pageIndicesToDuplicate = pageIndices.Distinct().OrderDescending().ToList();

            // An empty or fully duplicate-free empty selection returns before any file is opened
            // or rewritten.
            if (pageIndicesToDuplicate.Count == 0)
                return;

            // The same temp path pattern as every other edit: write next to the original, then
            // replace it.
            var tempFilePath = FileAccessRetry.TempPathFor(pdfFileModel.FullFileName);

            // Indices where the PageModels have been duplicated.
            var duplicated = new List<(int At, Size Size)>();

            // The fold-out snapshot has to predate the duplication so the marks can move with
            // their pages.
            var foldOutsBefore = FoldOutsNow(pdfFileModel);

            // Open existing file
            int pageCount = 0;
            using (var document = new PdfDocument(pdfFileModel.FullFileName, pdfFileModel.Password, create: false))
            {
                // It has to be ordered in descending order, otherwise it will give weird results when 
                // duplicating multiple pages at once
                foreach (var pageIndex in pageIndicesToDuplicate)
                {
                    // Working from the highest index down means each duplication leaves the lower
                    // indices still to be done untouched. For pages 1 and 3, duplicating 3 first
                    // leaves page 1 at index 1; ascending order would have shifted the original
                    // page 3 to index 4.
                    document.DuplicatePage(pageIndex);

                    // Store the page's index for the creation of the page model and the page size at that index.
                    var newSize = document.GetPageSize(pageIndex);
                    // The size is read at the original index; after duplication the copy and the
                    // original sit next to each other with the same size.
                    var size = new Size(newSize.Width, newSize.Height);
                    // The records stay in descending order, so replaying the inserts on the page
                    // models reproduces the document's order exactly.
                    duplicated.Add((pageIndex, size));
                }

                // Save as a temp file first because you can't write to the same file you are reading
                // and that would just write the unchanged document anyway
                FileAccessRetry.WriteTempFile(tempFilePath, dest => document.Save(dest));

                // Gotta know the page count to redo the label numbers
                pageCount = document.PageCount();
            }

            // Saving with foldouts must follow closing pdf
            // Save with foldouts (mostly update them)
            var pageTypes = SaveWithFoldOuts(pdfFileModel, tempFilePath, foldOutsBefore, pageCount);

            // The page models are only changed after SaveWithFoldOuts has replaced the file, so
            // the UI never shows pages the disk does not yet have.
            _uiThread.Run(() =>
            {
                // Suppress collection notifications until the whole batch is in place
                pdfFileModel.PageModels.SupressNotification = true;

                // Insert duplicated PageModels (pages are inserted at the index where duplicated was called)
                foreach (var (at, size) in duplicated)
                {
                    // Inserting at the same index the document used keeps the model list in step:
                    // higher indices are done first and do not shift the later, lower inserts.
                    pdfFileModel.PageModels.Insert(at, new PageModel { Width = size.Width, Height = size.Height });
                }

                // Update foldout positions before the suppression is lifted so a single
                // reset notification goes out
                ResetFoldOuts(pdfFileModel, pageTypes);

                // Lifting suppression after ResetFoldOuts sends the new pages and their fold-out
                // types out together.
                pdfFileModel.PageModels.SupressNotification = false;
            });
        }


        /// <summary>
        /// Deletes the pages at the indices provided in <see cref="PageModel"/>s.
        /// </summary>
        /// <param name="fileModel">The file model.</param>
        /// <param name="pageIndices">The current page indices of the <see cref="PageModel"/> to delete.</param>
        public void DeletePages(IFile fileModel, IEnumerable<int> pageIndices)
        {
            // Same PDFFileModel rule as the other editing operations.
            if (fileModel is not PDFFileModel pdfFileModel)
                throw new ArgumentServiceException("FileMustBePdf", [nameof(fileModel)]);

            var tempFilePath = FileAccessRetry.TempPathFor(pdfFileModel.FullFileName);

            // Fold-outs are captured before deletion so SaveWithFoldOuts can drop or shift the
            // marks of removed pages.
            var foldOutsBefore = FoldOutsNow(pdfFileModel);

            // Open existing file
            int pageCount = 0;
            using (var document = new PdfDocument(pdfFileModel.FullFileName, pdfFileModel.Password, create: false))
            {
                // The same index sequence is later handed to DeletePageModels, so both the
                // document and the models are given identical page indices.
                document.DeletePages(pageIndices);

                // Save as a temp file first because you can't write to the same file you are reading
                // and that would just write the unchanged document anyway
                FileAccessRetry.WriteTempFile(tempFilePath, dest => document.Save(dest));

                // The page count after deletion tells SaveWithFoldOuts how many pages are left to
                // assign fold-out types to.
                pageCount = document.PageCount();
            }

            // Saving with foldouts must follow closing pdf
            // Save with foldouts (mostly update them)
            var pageTypes = SaveWithFoldOuts(pdfFileModel, tempFilePath, foldOutsBefore, pageCount);

            // The page models are removed only after the rewritten file has replaced the original.
            _uiThread.Run(() => DeletePageModels(pdfFileModel, pageIndices, pageTypes));
        }

        /// <summary>
        /// Resetting page orders, the pages are moved so that they end up
        /// in the order given by the new page indices.
        /// </summary>
        /// <param name="fileModel">The file model.</param>
        /// <param name="newPageIndices">The new page indices.</param>
        public void ReorderPages(IFile fileModel, int[] newPageIndices)
        {
            // Same PDFFileModel rule as the other editing operations.
            if (fileModel is not PDFFileModel pdfFileModel)
                throw new ArgumentServiceException("FileMustBePdf", [nameof(fileModel)]);

            // A permutation is realised as a sequence of single-page moves; a page
            // already in place contributes nothing.
            var moves = PageMoves.SinglePageMoves(newPageIndices);
            // An order that leaves every page in place produces no moves, and the file is not
            // rewritten at all.
            if (moves.Count == 0)
                return;

            var tempFilePath = FileAccessRetry.TempPathFor(pdfFileModel.FullFileName);

            // Fold-outs are snapshotted so they can follow their pages to their new positions.
            var foldOutsBefore = FoldOutsNow(pdfFileModel);

            int pageCount = 0;
            using (var document = new PdfDocument(pdfFileModel.FullFileName, pdfFileModel.Password, create: false))
            {
                // Each move shifts the pages between from and to, so the moves must be applied in
                // the order PageMoves returned them.
                foreach (var (from, to) in moves)
                    document.MovePages([from], to);

                // Save as a temp file first because you can't write to the same file you are reading
                // and that would just write the unchanged document anyway
                FileAccessRetry.WriteTempFile(tempFilePath, dest => document.Save(dest));

                // Reordering keeps the page count; it is still read because SaveWithFoldOuts needs
                // it.
                pageCount = document.PageCount();
            }

            // Saving with foldouts must follow closing pdf
            // Save with foldouts (mostly update them)
            var pageTypes = SaveWithFoldOuts(pdfFileModel, tempFilePath, foldOutsBefore, pageCount);

            // Move the PageModels, save in UI thread
            _uiThread.Run(() =>
            {
                // The same moves are replayed on the models in the same order, so the model list
                // ends up in the same order as the document.
                foreach (var (from, to) in moves)
                {
                    // MoveAll takes the target first and the sources second, the opposite of the
                    // document's MovePages.
                    pdfFileModel.PageModels.MoveAll(to, [from]);
                }

                // A reorder changes which pages face each other, so every page's FoldOutVersion is
                // bumped to redraw the spreads.
                ResetFoldOuts(pdfFileModel, pageTypes, triggerPageSpreadUpdate: true);
            });
        }

        /// <summary>
        /// Moves the pages with the indices to the target index.
        /// </summary>
        /// <param name="fileModel">The file model.</param>
        /// <param name="pageIndices">The page indices.</param>
        /// <param name="targetPageIndex">The target index.</param>
        public void MovePages(IFile fileModel, IEnumerable<int> pageIndices, int targetPageIndex)
        {
            // Same PDFFileModel rule as the other editing operations.
            if (fileModel is not PDFFileModel pdfFileModel)
                throw new ArgumentServiceException("FileMustBePdf", [nameof(fileModel)]);

            var tempFilePath = FileAccessRetry.TempPathFor(pdfFileModel.FullFileName);

            // Fold-outs are captured before the move so the marks can be re-anchored to the moved
            // pages.
            var foldOutsBefore = FoldOutsNow(pdfFileModel);

            // Open existing file
            int pageCount = 0;
            using (var document = new PdfDocument(pdfFileModel.FullFileName, pdfFileModel.Password, create: false))
            {
                // The document and MovePageModels are given the same indices and target, so both
                // apply the same move.
                document.MovePages(pageIndices, targetPageIndex);

                // Save as a temp file first because you can't write to the same file you are reading
                // and that would just write the unchanged document anyway
                FileAccessRetry.WriteTempFile(tempFilePath, dest => document.Save(dest));

                // Moving keeps the page count; it is still read because SaveWithFoldOuts needs it.
                pageCount = document.PageCount();
            }

            // Saving with foldouts must follow closing pdf
            // Save with foldouts (mostly update them)
            var pageTypes = SaveWithFoldOuts(pdfFileModel, tempFilePath, foldOutsBefore, pageCount);

            // Like ReorderPages, the move bumps FoldOutVersion on every page through
            // MovePageModels.
            _uiThread.Run(() => MovePageModels(pdfFileModel, targetPageIndex, pageIndices, pageTypes));
        }

        /// <summary>
        /// Inserts the pages of the source <see cref="PdfDocument"/> at the given page indices, before the target page index of the target <see cref="PdfDocument"/>.
        /// </summary>
        /// <param name="sourceFileModel"></param>
        /// <param name="targetFileModel"></param>
        /// <param name="pageIndices"></param>
        /// <param name="targetPageIndex"></param>
        public void InsertPages(IFile sourceFileModel, IFile targetFileModel, IEnumerable<int> pageIndices, int targetPageIndex)
        {
            // Both files must be PDF file models; the source is named first in the error when both
            // are wrong.
            if (sourceFileModel is not PDFFileModel sourcePdfFileModel)
                throw new ArgumentServiceException("FileMustBePdf", [nameof(sourceFileModel)]);

            // Only the target file is rewritten; the source document is opened read-only for
            // copying.
            if (targetFileModel is not PDFFileModel targetPdfFileModel)
                throw new ArgumentServiceException("FileMustBePdf", [nameof(targetFileModel)]);

            // The temp path belongs to the target, since that is the only file this method writes
            // to.
            var tempFilePath = FileAccessRetry.TempPathFor(targetPdfFileModel.FullFileName);

            // Work out a page range based on the source page indices
            var pageRange = PageRangeHelper.GetPageRangeFromPageIndices(pageIndices);

            // The source's version of a tagged object and the target's own - the
            // copied ones only mean something there once re-attributed below.
            SavedCanvasObjects.Store sourceSaved = SavedCanvasObjects.Read(sourcePdfFileModel);
            // Both stores are read before anything changes. The source's store describes the
            // objects on the incoming pages, and the target's store is kept as it is.
            SavedCanvasObjects.Store targetSaved = SavedCanvasObjects.Read(targetPdfFileModel);

            // Record the sizes being inserted
            List<Size> sizes = new();

            // Open existing file and the file to be inserted
            IReadOnlySet<Guid> tagged;
            // Only the target's fold-outs matter; marks from the source file are not carried over.
            var foldOutsBefore = FoldOutsNow(targetPdfFileModel);

            // Open existing file
            int pageCount = 0;
            using (var targetDocument = new PdfDocument(targetPdfFileModel.FullFileName, targetPdfFileModel.Password, create: false))
            {
                // The source is opened inside the target's scope so it can be read while the
                // target is being changed, and closed before the page sizes are read.
                using (var sourceDocument = new PdfDocument(sourcePdfFileModel.FullFileName, sourcePdfFileModel.Password, create: false))
                {
                    // This document is dynamic, the page to be dragged (the source file) is the basis
                    targetDocument.InsertPagesFromPdf(sourceDocument, pageRange, targetPageIndex);

                    // Whatever was tagged into the source came with it just now
                    tagged = SavedCanvasObjects.ReadTags(targetDocument).Keys.ToHashSet();
                    // The tags are read before saving, so the set describes exactly the document
                    // being written.
                    FileAccessRetry.WriteTempFile(tempFilePath, dest => targetDocument.Save(dest));

                    // The page count includes the inserted pages, which lets SaveWithFoldOuts
                    // shift the target's fold-outs past them.
                    pageCount = targetDocument.PageCount();
                }

                // The inserted pages sit one after another from targetPageIndex, so their sizes
                // are read in order. For example, three source pages inserted at 2 are read from
                // indices 2, 3 and 4.
                for (int i = targetPageIndex; i < targetPageIndex + pageIndices.Count(); i++)
                {
                    var pageSize = targetDocument.GetPageSize(i);
                    Size size = new(pageSize.Width, pageSize.Height);
                    sizes.Add(size);
                }
            }

            // Saving with foldouts must follow closing pdf
            // Save with foldouts (mostly update them)
            var pageTypes = SaveWithFoldOuts(targetPdfFileModel, tempFilePath, foldOutsBefore, pageCount);

            // The store is written after SaveWithFoldOuts has replaced the target file, so it ends
            // up on the file as it now exists.
            KeepSavedObjectsPutIn(sourceSaved, targetSaved, tagged, targetPdfFileModel);

            // Add a PageModel to the targetFileModel, not the sourceFileModel (not presented in the PageModel)
            _uiThread.Run(() => AddPageModels(targetPdfFileModel, sizes, targetPageIndex, pageTypes));
        }

        /// <summary>
        /// Objects drawn onto pages that came with the part we just put together - dragged between
        /// two open files, as opposed to freshly created or opened off disk. The copies in the
        /// target document carry the source's file name in themselves; we keep the target's.
        /// </summary>
        private static void KeepSavedObjectsPutIn(SavedCanvasObjects.Store? sourceSaved, SavedCanvasObjects.Store? targetSaved, IReadOnlySet<Guid> tagged, PDFFileModel target)
        {
            // What was saved in the target itself is the free ride, whatever it belonged to
            List<CanvasObjectModel> keep = targetSaved?.Objects ?? [];
            // These IDs stop a source object from being added a second time when the target
            // already has it saved.
            HashSet<Guid> keptIds = keep.Select(o => o.Id).ToHashSet();

            // Several part files can come from one source, so the source keeper on each is what decides
            string savedAs = !string.IsNullOrEmpty(targetSaved?.SavedAs) ? targetSaved!.SavedAs! : target.FullFileName;

            // Only source objects whose IDs were tagged into the target move across. Each is
            // copied and has its page-number sections pointed from the source's saved name to the
            // target's.
            List<CanvasObjectModel> moved = (sourceSaved?.Objects ?? [])
                .Where(o => tagged.Contains(o.Id) && !keptIds.Contains(o.Id))
                .Select(o => AsSavedIn(SavedCanvasObjects.Copy(o), sourceSaved!.SavedAs!, savedAs))
                .ToList();

            // When nothing new came across, the target's store is left exactly as it was and
            // nothing is written.
            if (moved.Count == 0)
                return;

            PDFFileModel file = target;
            // The target's own objects come first, followed by the newly moved copies.
            SavedCanvasObjects.Store store = new()
            {
                SavedAs = savedAs,
                Objects = [.. keep, .. moved]
            };

            SavedCanvasObjects.Write(file, store);
        }

        /// <summary>
        /// Objects like the page numbers reference a saved object by file name rather than as their
        /// own content, so the copy lands among the target's objects - the row has to keep pointing
        /// at the object with its own name or the visible label empties out.
        /// </summary>
        private static CanvasObjectModel AsSavedIn(CanvasObjectModel model, string from, string to)
        {
            // Only page-number objects hold file names inside them; every other object type is
            // returned unchanged.
            if (model is PageNumbersCanvasObjectModel pageNumbers)
            {
                // SameName decides the match, so only sections that point at the source's saved
                // name are moved over.
                foreach (PageNumberSectionModel section in pageNumbers.Sections
                             .Where(s => SavedCanvasObjects.SameName(s.FullFileName, from)))
                {
                    // The copy is changed in place, so the source's stored object keeps its
                    // original name.
                    section.FullFileName = to;
                }
            }

            // The same instance is returned so it can be used directly inside the LINQ Select.
            return model;
        }

        /// <summary>
        /// This method splits a file into multiple files.
        /// </summary>
        /// <param name="sourceFileModel">The file model.</param>
        /// <returns>List of file names for the split files.</returns>
        public List<string> SplitFile(IFile sourceFileModel, IEnumerable<int> startPageIndices)
        {
            // Same PDFFileModel rule as the other operations.
            if (sourceFileModel is not PDFFileModel pdfFileModel)
                throw new ArgumentServiceException("FileMustBePdf", [nameof(sourceFileModel)]);

            // A protected file is refused with a warning-level error that carries the file name
            // and extension, before any part is created.
            if (sourceFileModel.IsProtected)
                throw new ServiceException(
                    "ProtectedFileCantBeSplit",
                    [sourceFileModel.FileNameExtension]
                )
                { Level = ErrorLevel.Warning };

            List<string> newFiles = new();

            // Each string is one part's page range; the number of strings decides how many part
            // files are created.
            List<string> pageRanges = GetPageRangeStrings(startPageIndices, sourceFileModel.NumPages);

            // Only saves that belonged to the file being taken apart travel with a part
            SavedCanvasObjects.Store saved = SavedCanvasObjects.Read(pdfFileModel);

            // Open the source file
            using var pdfDocument = new PdfDocument(pdfFileModel.FullFileName, pdfFileModel.Password, create: false);
            // The index gives each range its part number, so parts are numbered 1, 2, 3 in range
            // order.
            foreach (var (pageRange, index) in pageRanges.Select((value, i) => (value, i)))
            {
                // Create the new file
                var newFilePath = GetPartFileName(sourceFileModel, index + 1);

                // Each part starts as an empty new document, is filled from the still-open source,
                // and is closed before its store is written.
                IReadOnlySet<Guid> tagged;
                using (var document = new PdfDocument(newFilePath, null, create: true))
                {
                    // As a new pdf document, insert the currently iterative page range into the file
                    document.InsertPagesFromPdf(pdfDocument, pageRange, 0);

                    // Read the tags of the pages that landed in this part
                    tagged = SavedCanvasObjects.ReadTags(document).Keys.ToHashSet();

                    // Save the document as a new file
                    SaveAsNewFile(document, newFilePath);
                }

                // This runs after the part is closed and saved, so the store is written to a
                // finished file.
                KeepSavedObjectsInPart(saved, tagged, newFilePath);

                // Add the new file name to the collection
                newFiles.Add(newFilePath);
            }

            // Delete the old one
            FileAccessRetry.DeleteFile(sourceFileModel.FullFileName);

            // The returned paths are in the same order as the page ranges.
            return newFiles;
        }

        /// <summary>
        /// Only the saves the pages that actually landed in the part can travel with it - pages
        /// stay behind on the file being taken apart.
        /// </summary>
        private static void KeepSavedObjectsInPart(SavedCanvasObjects.Store? saved, IReadOnlySet<Guid> tagged, string partFullFileName)
        {
            // A missing source store, or a part with no tagged pages, leaves the part without any
            // saved objects.
            List<CanvasObjectModel> keep = saved?.Objects.Where(o => tagged.Contains(o.Id)).ToList() ?? [];
            if (keep.Count == 0)
                return;

            // Named after the file the saved metadata refers to, which is still the source
            // here - one source can be taken apart into several parts.
            PDFFileModel part = new(partFullFileName);
            // SavedAs stays the source's name so that references inside the objects still match.
            // The same name can therefore appear on every part.
            SavedCanvasObjects.Store store = new() { SavedAs = saved!.SavedAs, Objects = keep };

            // The file model is built here only as the destination for the write; it is not opened
            // as a document.
            SavedCanvasObjects.Write(part, store);
        }

        /// <summary>
        /// New files go through the same temp-then-replace route as edits, so the path only ever
        /// holds a fully written file.
        /// </summary>
        private static void SaveAsNewFile(PdfDocument document, string path)
        {
            var newFilePath = FileAccessRetry.TempPathFor(path);
            FileAccessRetry.WriteTempFile(newFilePath, dest => document.Save(dest));
            FileAccessRetry.ReplaceFile(newFilePath, path);
        }

        /// <summary>
        /// The part number is joined into the source's name in the source's folder. For example,
        /// file name Score and number 2 give Score-Part-2 followed by the source's extension value.
        /// </summary>
        private static string GetPartFileName(IFile file, int number) => Path.Combine(file.FilePath!, $"{file.FileName}-Part-{number}{file.FileExtension}");

        /// <summary>
        /// Computes a list of page range strings.
        /// </summary>
        /// <param name="startPageIndices">The page indices where the document is to be split, all indices follow the previous index.</param>
        /// <param name="totalPages">The total amount of pages in the file.</param>
        /// <returns>List of PdfiumLight PageRange strings.</returns>
        public static List<string> GetPageRangeStrings(IEnumerable<int> startPageIndices, int totalPages) =>
            SplitRanges.For(startPageIndices, totalPages)
                .Select(r => r.First == r.Last ? $"{r.First}" : $"{r.First}-{r.Last}")
                .ToList();

        #region AvaloniaNotificationStuff

        /// <summary> Remove pages in the page indices collection from the origin Page indices collection </summary>
        /// <param name="fileModel">The file model.</param>
        /// <param name="pageIndices">The page indices of the pages to remove.</param>
        private static void DeletePageModels(IFile fileModel, IEnumerable<int> pageIndices, FoldOutPageType[] pageTypes)
        {
            // Suppression makes the removal and the fold-out reset go out as one update.
            fileModel.PageModels.SupressNotification = true;
            fileModel.PageModels.RemoveAllAt(pageIndices);

            // The new fold-out types are applied before suppression is lifted, so pages never show
            // stale markings at their new indices.
            ResetFoldOuts(fileModel, pageTypes);
            fileModel.PageModels.SupressNotification = false;
        }

        /// <summary> Move the pages with the new page indices </summary>
        private static void MovePageModels(IFile fileModel, int targetPageIndex, IEnumerable<int> pageIndices, FoldOutPageType[] pageTypes)
        {
            // No suppression is used here; MoveAll's own notifications reach the UI as they
            // happen.
            fileModel.PageModels.MoveAll(targetPageIndex, pageIndices);

            // Moving changes page spreads, so every page's FoldOutVersion is bumped.
            ResetFoldOuts(fileModel, pageTypes, triggerPageSpreadUpdate: true);
        }

        /// <summary> Insert a new PageModel with a size at the specified page index - in an uninterrupted batch </summary>
        private static void AddPageModels(IFile fileModel, IEnumerable<Size> sizes, int targetPageIndex, FoldOutPageType[] pageTypes)
        {
            // The models are inserted one after another from the target index, so they keep the
            // order of the sizes list.
            int pageIndex = targetPageIndex;
            fileModel.PageModels.SupressNotification = true;

            foreach (var size in sizes)
            {
                var newPageModel = new PageModel { Width = size.Width, Height = size.Height };
                fileModel.PageModels.Insert(pageIndex, newPageModel);
                pageIndex++;
            }

            // The fold-out types cover the whole file after the insert, so every model is reset,
            // not just the new ones.
            ResetFoldOuts(fileModel, pageTypes);
            fileModel.PageModels.SupressNotification = false;
        }

        /// <summary> Insert a new PageModel with a size at the specified page index </summary>
        private static void AddPageModel(IFile fileModel, Size size, int pageIndex, FoldOutPageType[] pageTypes, bool toggleNotificationSupression = true)
        {
            // Only width and height are set; all other page model state starts at its default
            // values.
            var newPageModel = new PageModel { Width = size.Width, Height = size.Height };

            // Callers that already control suppression pass false, as the template path does, so
            // it stays on after this returns.
            if (toggleNotificationSupression)
                fileModel.PageModels.SupressNotification = true;

            fileModel.PageModels.Insert(pageIndex, newPageModel);
            ResetFoldOuts(fileModel, pageTypes);

            if (toggleNotificationSupression)
                fileModel.PageModels.SupressNotification = false;
        }

        /// <summary>
        /// Sets the <see cref="FoldOutPageType"/> of each <see cref="PageModel"/>
        /// to the value in pageTypes array in the fileModel.
        /// </summary>
        private static void ResetFoldOuts(IFile fileModel, FoldOutPageType[] pageTypes, bool triggerPageSpreadUpdate = false)
        {
            // Write the foldout field on each model
            foreach (var (pageModel, i) in fileModel.PageModels.Select((PageModel, PageIndex) => (PageModel, PageIndex)))
            {
                // Pages beyond the end of the array get the value 0, so a short array clears the
                // types of the trailing pages instead of failing.
                pageModel.FoldOutPageType = i < pageTypes.Length ? pageTypes[i] : 0;

                // Triggers the update of the page image on the main thread. Only do this after
                // closing the document and persisting to temp file to avoid locking.
                if (triggerPageSpreadUpdate)
                    pageModel.FoldOutVersion += 1;
            }
        }

        /// <summary>
        /// Reads the foldouts attached to the file as a value, so its fold-out pages can be
        /// tracked by value across the rewrite below. Marshalled onto the UI thread where the
        /// models live.
        /// </summary>
        private FoldOutPageModel[] FoldOutsNow(IFile fileModel)
        {
            // This empty array is the initial value that the UI-thread delegate overwrites with
            // the snapshot.
            var foldOuts = Array.Empty<FoldOutPageModel>();
            // ToArray freezes the list, so later changes to the live collection do not affect what
            // SaveWithFoldOuts receives.
            _uiThread.Run(() => foldOuts = fileModel.FoldOutPageModels.ToArray());
            return foldOuts;
        }

        #endregion

        #region FoldOuts

        /// <summary>
        /// Stores the saved foldouts into the specified temp file path, re-anchored to the
        /// pages as they now stand.
        /// </summary>
        /// <param name="fileModel">The file model.</param>
        /// <param name="tempFilePath">The temp file path.</param>
        /// <param name="foldOutsBefore">The foldouts the file had before the operation.</param>
        /// <param name="pageCount">The page count of the document.</param>
        /// <returns>The amended foldOuts</returns>
        private FoldOutPageType[] SaveWithFoldOuts(PDFFileModel fileModel, string tempFilePath, FoldOutPageModel[] foldOutsBefore, int pageCount)
        {
            // The foldout rule (pair formation, orphan rejection, single-only types) lives
            // in FoldoutSlots so it can be tested without the document hosts.
            var pageTypes = FoldoutSlots.InPlace(foldOutsBefore, pageCount);

            // Only write the metadata when something was saved, else the metadata value won't
            // populate when returned to UI and may cause error in deserialization of null json to object.
            if (foldOutsBefore.Length != 0 || HasFoldOutsSaved(tempFilePath, fileModel.Password))
            {
                // Only pages with a type other than None are stored, each with its own index. For
                // example, types None, X, Y for three pages store two entries, at indices 1 and 2.
                FoldOutPageModel[] foldOuts = [.. pageTypes
                    .Select((pageType, pageIndex) => (PageType: pageType, PageIndex: pageIndex))
                    .Where(page => page.PageType != FoldOutPageType.None)
                    .Select((page) => new FoldOutPageModel(page.PageIndex, page.PageType))];

                // The fold-outs go into the temp file, so they reach the disk together with the
                // page change in one replace.
                _metadataService.WriteMetadataPropertyInto(fileModel, tempFilePath, "rallezo:foldouts", foldOuts);
            }

            // Persist to the original file
            FileAccessRetry.ReplaceFile(tempFilePath, fileModel.FullFileName);

            // The full per-page array is returned, including None entries, so ResetFoldOuts can
            // set every model.
            return pageTypes;
        }

        /// <summary>
        /// Whether the PDF at <paramref name="path"/> has fold-outs stored in its metadata.
        /// </summary>
        private static bool HasFoldOutsSaved(string path, string? password)
        {
            using var document = new PdfDocument(path, password);
            return !string.IsNullOrEmpty(document.GetMetaText("rallezo:foldouts"));
        }

        #endregion

        #region BlankPdfs


        /// <summary>
        /// Create a new file with a blank page.
        /// </summary>
        /// <param name="path">The path including the file name.</param>
        /// <param name="width">The page width in dpi.</param>
        /// <param name="height">The page height in dpi.</param>
        /// <returns>The new <see cref="PDFFileModel"/>.</returns>
        public PDFFileModel CreateNewFileWithBlankPage(string path, double width, double height)
        {
            // The model is created before the file exists; its page list is filled in below.
            var fileModel = new PDFFileModel(path);
            Size size = new Size(width, height);

            // Create a new pdf document with the width and height provided
            using (var document = new PdfDocument(path, null, create: true))
            {
                // The page is saved while it is still open, so the document holds one page of the
                // given size when it is written.
                using (var page = document.NewPage(0, width, height))
                {
                    SaveAsNewFile(document, path);
                }

                // Store the pdf document and page
                AddPageModel(fileModel, size, 0, new FoldOutPageType[1], true);
            }

            // The returned model already holds one page model that matches the page on disk.
            return fileModel;
        }

        /// <summary>
        /// Create a new file with already initialised canvas showing the work details.
        /// </summary>
        /// <remarks>
        /// Sets the file properties and draws the template details (composer, title, etc.) on the page
        /// using a <see cref="PdfDocument"/>.
        /// </remarks>
        /// <param name="path">The path including the file name.</param>
        /// <param name="metadata">The work details to draw on the canvas.</param>
        /// <param name="width">The page width in dpi.</param>
        /// <param name="height">The page height in dpi.</param>
        /// <param name="templateId">The id of the canvas template for drawing the template details.</param>
        /// <returns>The new <see cref="PDFFileModel"/>.</returns>
        public async Task<PDFFileModel> CreateNewFileWithTemplatePage(string path, FileMetadataModel metadata, double width, double height, Guid templateId)
        {
            // These properties are set before the template is drawn because the template objects
            // are filled from this model's details.
            var fileModel = new PDFFileModel(path);

            // Set properties
            var workDetails = new WorkModel()
            {
                ComposerFirstName = metadata.ComposerFirstName ?? "",
                ComposerLastName = metadata.ComposerLastName ?? "",
                ArrangerFirstName = metadata.ArrangerFirstName ?? "",
                ArrangerLastName = metadata.ArrangerLastName ?? "",
                OrchestratorFirstName = metadata.OrchestratorFirstName ?? "",
                OrchestratorLastName = metadata.OrchestratorLastName ?? "",
                Title = metadata.Title ?? "",
                Edition = metadata.Edition ?? "",
            };
            fileModel.WorkDetails = workDetails;
            fileModel.PartInstruments = metadata.PartInstruments;
            fileModel.PartAbbreviations = metadata.PartAbbreviations;
            fileModel.PlayerWithinOrchestraIndex = metadata.PlayerWithinOrchestraIndex;
            fileModel.PlayerWithinSectionIndex = metadata.PlayerWithinSectionIndex;
            // The copy label numbers are read into the model from the metadata.
            CopyLabelPlanner.ReadCopyLabelNumbers(fileModel, metadata);
            // The section print settings come from the file service, based on the metadata and
            // this model.
            fileModel.SectionDetails = await _fileService.GetSectionPrintSettingsFromFileNameAsync(metadata, fileModel);

            // The template is required; an unknown ID throws an error that carries the ID before
            // any file is created.
            CanvasTemplateModel? canvasTemplateModel = await _editorService.GetCanvasTemplateAsync(templateId);
            if (canvasTemplateModel is null)
                throw new ArgumentServiceException("CouldNotGetCanvasTemplateForTemplateId", [templateId.ToString()]);

            // Add a new page with the default canvas template
            await AddNewPageFromCanvasTemplateAsync(fileModel, canvasTemplateModel, newPageIndex: 0, create: true, width: width, height: height);

            // Set metadata
            _metadataService.WriteMetadataProperties(metadata, fileModel);
            return fileModel;
        }

        /// <summary>
        /// Removes protection from the file, sets the new password to null.
        /// </summary>
        /// <param name="file"></param>
        public void RemoveProtection(IFile file)
        {
            // An unprotected file is left untouched, and its password is not cleared.
            if (!file.IsProtected)
                return;

            var tempFilePath = FileAccessRetry.TempPathFor(file.FullFileName);

            // The file is opened with its current password so it can be read and saved again
            // without protection.
            using (var document = new PdfDocument(file.FullFileName, file.Password, false))
            {
                FileAccessRetry.WriteTempFile(tempFilePath, dest => document.SaveUnprotected(dest));
            }

            // The unprotected copy replaces the original before the model's flags change, so a
            // failed write leaves the model still describing a protected file.
            FileAccessRetry.ReplaceFile(tempFilePath, file.FullFileName);

            file.IsProtected = false;
            // With the protection gone, no password is kept on the model.
            file.Password = null;
        }

        /// <summary>
        /// Generates new file models including the tacet sheets and non-tacet sheets.
        /// Saves the new file models to the file system and updates the provided files.
        /// </summary>
        /// <param name="files">The pdf file models currently in the system..</param>
        /// <param name="newFiles">The pdf file models to create.</param>
        /// <param name="folderPath">The folder path to save the new file models to.</param>
        /// <param name="width">The page width to set (if pages need to be created from scratch for tacet sheets).</param>
        /// <param name="height">The page height to set (if pages need to be created from scratch for tacet sheets).</param>
        /// <param name="report">The progress bar report model for the progress transfer file dialog box.</param>
        /// <param name="progress">The progress bar object for the progress transfer file dialog box.</param>
        /// <returns></returns>
        public async Task<IEnumerable<FileModel>> GenerateTacetSheetsAsync(
            ObservableCollection<FileModel> files,
            IEnumerable<FileNameAndMetadataModel> newFiles,
            string folderPath,
            double width,
            double height,
            ProgressReportModel report,
            IProgress<ProgressReportModel> progress)
        {
            // Track the index of the complete list of fileModels (because some are moved in the process)
            int fileIndex = 0;

            // The result follows newFiles' order and mixes new tacet sheets with the moved
            // existing files.
            List<FileModel> updatedFiles = new();
            foreach (var newFile in newFiles)
            {
                // An invalid name stops the whole run with a warning; entries handled before it
                // have already been created or moved.
                if (PortableFileName.HasInvalidCharacters(newFile.FileName))
                {
                    //A note to the name could be added using Path.GetInvalid..., but this would make no sense to user
                    throw new ServiceException("InvalidTacetSheetFileName", [newFile.FileName]) { Level = ErrorLevel.Warning };
                }

                // The .pdf extension is always added to the given name in the target folder.
                var path = Path.Combine(folderPath, newFile.FileName + ".pdf");
                FileModel pdfFileModel;
                // IsTacet is nullable, so null counts as non-tacet and takes the next existing
                // file.
                if (newFile.Metadata.IsTacet == true)
                {
                    // A tacet sheet is a newly created one-page file drawn with the fixed tacet
                    // template, using the given page size.
                    pdfFileModel = await CreateNewFileWithTemplatePage(path, newFile.Metadata, width, height, DefaultCanvasTemplateSettings.TacetSheetCanvasTemplateId);
                    await _fileService.PopulatePropertiesAndSetPrintDefaultsAsync(pdfFileModel);
                    // New tacet sheets always start selected.
                    pdfFileModel.IsSelected = true;
                }
                else
                {
                    // The existing file is picked by position, not by name; this is why the order
                    // of newFiles matters.
                    var existing = files[fileIndex];

                    // Move the file; reopening it re-reads the work details the user kept.
                    FileAccessRetry.MoveFile(existing.FullFileName, path);
                    // The password is carried over because the moved file keeps whatever
                    // protection it had.
                    pdfFileModel = new PDFFileModel(path) { Password = existing.Password };
                    // The pages are initialised before the metadata is written, so the model
                    // reflects the file's pages at its new path.
                    _pdfInitialisationService.InitialisePages(pdfFileModel);
                    _metadataService.WriteMetadataProperties(newFile.Metadata, pdfFileModel);
                    await _fileService.PopulatePropertiesAndSetPrintDefaultsAsync(pdfFileModel);
                    // Selection follows the existing file, so the user's choice survives the move.
                    pdfFileModel.IsSelected = existing.IsSelected;
                    fileIndex++;
                }

                updatedFiles.Add(pdfFileModel);

                // Progress counts every entry, tacet or not, one step at a time.
                report.ProgressIncrement++;
                progress.Report(report);
                // The short delay yields after each report, so the progress dialog gets a chance
                // to update between files.
                await Task.Delay(1);
            }

            // The returned models are new instances; the entries in files still refer to the old
            // paths.
            return updatedFiles;
        }

        #endregion
    }
}
