/*
 * Page-level editing of PDF files: most members act on an IFile, while the
 * AddPageToDocumentFromImage overloads work on an already open PdfDocument. Only the
 * canvas-template insert and tacet-sheet generation are asynchronous.
 */
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Progress.Models;
using PdfiumLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;

namespace rallezo.Services.Pdf
{
    public interface IPdfDocumentService
	{
        /// <summary>
        /// Unlike the image inserts, this one is awaited; its size arguments default to 0.0.
        /// </summary>
        Task AddNewPageFromCanvasTemplateAsync(IFile fileModel, CanvasTemplateModel canvasTemplateModel, int newPageIndex = 1, bool create = false, double width = 0.0, double height = 0.0);
        void AddNewPageFromImage(IFile fileModel, Stream imageStream, Domain.Entities.ImagePageSize imagePageSize, int newPageIndex = 1, bool isTiff = false);
        /// <summary>
        /// Works on an open PdfDocument rather than an IFile; the page size comes from an
        /// ImagePageSize.
        /// </summary>
        void AddPageToDocumentFromImage(PdfDocument document, Stream imageStream, Domain.Entities.ImagePageSize imagePageSize, int newPageIndex = 1, bool isTiff = false);
        /// <summary>
        /// Overload with explicit page width and height; here newPageIndex has no default and must
        /// be given.
        /// </summary>
        void AddPageToDocumentFromImage(PdfDocument document, Stream imageStream, double pageWidth, double pageHeight, int newPageIndex, bool isTiff = false);
        void DuplicatePage(IFile fileModel, int pageIndex);
        void DuplicatePages(IFile fileModel, IEnumerable<int> pageIndices);
        /// <summary>
        /// Moves the pages so they end up in the given order: the old index of each page, by its
        /// new position.
        /// </summary>
        void ReorderPages(IFile fileModel, int[] newPageIndices);
        void DeletePages(IFile fileModel, IEnumerable<int> pageIndices);
        void MovePages(IFile fileModel, IEnumerable<int> pageIndices, int targetPageIndex);
        void InsertPages(IFile sourceFileModel, IFile targetFileModel, IEnumerable<int> pageIndices, int targetPageIndex);
        /// <summary>
        /// Takes the indices where pieces start and returns strings rather than file models.
        /// </summary>
        List<string> SplitFile(IFile sourceFileModel, IEnumerable<int> startPageIndices);
        PDFFileModel CreateNewFileWithBlankPage(string path, double width, double height);
        /// <summary>
        /// Saves the file without its password and restrictions.
        /// </summary>
        void RemoveProtection(IFile file);
        /// <summary>
        /// Reports through the given IProgress, starting from the ProgressReportModel passed in,
        /// and returns its output as FileModel items.
        /// </summary>
        Task<IEnumerable<FileModel>> GenerateTacetSheetsAsync(ObservableCollection<FileModel> files, IEnumerable<FileNameAndMetadataModel> tacetFiles, string folderPath, double width, double height, ProgressReportModel report, IProgress<ProgressReportModel> progress);
    }
}
