using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf.Models;
using rallezo.Services.Printing.Models;
using rallezo.Services.Progress.Models;
using PdfiumLight;
using Size = rallezo.Services.Pdf.Size;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drawn = rallezo.Services.Editor.SavedObjects.SavedCanvasObjects.Drawn;

namespace rallezo.Services.Pdf
{
    /// <summary>
    /// Places text and image overlays onto PDF pages, for editing and for printing.
    /// </summary>
    public interface IPdfDrawingService
	{
        /// <summary>
        /// fileIndex and filesCount let per-file text, such as totals, be resolved.
        /// </summary>
        Task<IEnumerable<PageCanvasObjectModel>> GetPageCanvasObjectModelsForFile(PDFFileModel file, IEnumerable<CanvasObjectModel> canvasObjectModels, int fileIndex, int filesCount);
        /// <summary>
        /// Page numbers here are zero-based, unlike the one-based pages in CreatePrintJobPdfAsync.
        /// </summary>
        Size GetPageSize(PDFFileModel file, int zeroBasedPageNumber);
        Size GetPageSize(PdfDocument document, int zeroBasedPageNumber);
        /// <summary>
        /// Draws the objects into the selected PDFs, leaving out the saved objects being replaced;
        /// returns, and fills <paramref name="drawn"/> with, what each file got.
        /// </summary>
        Task<IReadOnlyDictionary<IFile, Drawn>> DrawCanvasObjectsToFiles(IList<FileModel> files, IEnumerable<CanvasObjectModel> canvasObjects, IProgress<ProgressReportModel> progress,
            IReadOnlyDictionary<IFile, IReadOnlySet<Guid>>? replacedObjectIds = null, Dictionary<IFile, Drawn>? drawn = null);
        Task<IEnumerable<PageTextCanvasObjectModel>> GetPageTextCanvasObjectsForPrinting(StagedPDFFileModel file);
        /// <summary>
        /// Renders one page with its text overlays drawn on, ready to print.
        /// </summary>
        SKBitmap GetRenderedPageForPrinting(PdfDocument document, int pageNumber, IEnumerable<PageTextCanvasObjectModel> canvasObjects);
        void DrawPageCanvasObjectsToPdfDocument(PdfDocument document, IEnumerable<PageCanvasObjectModel> pageCanvasOjects);
        /// <summary>
        /// Turns a box on the page into a drawing point in Skia coordinates.
        /// </summary>
        SKPoint GetPosition(PdfPage page, float x, float y, float width, float height);
        /// <summary>
        /// Writes the pages in the given one-based order to outputPath and returns the resulting
        /// path.
        /// </summary>
        Task<string> CreatePrintJobPdfAsync(StagedPDFFileModel stagedFile, IReadOnlyList<int> oneBasedPagesInOrder, string outputPath);
        PageTextCanvasObjectModel GetPageTextCanvasObjectModel(TextFormattingCanvasObjectModel tfcom, string text, int pageNumber, double pageWidth, double pageHeight);
        PageImageCanvasObjectModel GetPageImageCanvasObjectModel(ImageCanvasObjectModel picom, int pageNumber, double pageWidth, double pageHeight);
        /// <summary>
        /// Whether a copy label is too wide for the desk-number box.
        /// </summary>
        Task<bool> CopyLabelOverflowsAsync(string label);
        /// <summary>
        /// A PNG of the copy label where it lands on the file's first printed page.
        /// </summary>
        Task<byte[]?> RenderCopyLabelPreviewAsync(PDFFileModel file, string label, int maxWidth, int maxHeight);
    }
}
