/*
 * Renders one page of a PDF file model as a PNG stream, either by queueing a request to the worker
 * pool or by rendering in-process with PdfiumLight and SkiaSharp. Before either path, it waits for
 * DrawingHold to be released, checks the model type, page index and file existence, and reads the
 * render-annotations setting. That setting's read is shared as one cached task under a lock.
 * ForgetSettings drops the cache so the next render reads the setting again, and a failed read
 * falls back to the last value read. Objects to hide arrive as ids and are turned into tags, which
 * both paths use to strip them before drawing.
 */
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.History;
using rallezo.Services.Settings;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using PdfiumLight;
using SkiaSharp;

namespace rallezo.Services.Pdf;

public class PdfRenderingService : IPdfRenderingService {
    private readonly IPdfWorkerPoolService _pdfWorkerPoolService;
    private readonly ISettingsService _settingsService;

    /// <summary>
    /// This lock guards only the cached read task; the fallback value is written outside it.
    /// </summary>
    private readonly object _settingsGate = new();

    /// <summary>
    /// The read of the render-annotations setting, shared by all renders until it's forgotten or fails.
    /// </summary>
    private Task<bool>? _renderAnnotationsRead;

    /// <summary>
    /// The render-annotations setting as last read from the settings file, used while it can't be read.
    /// A <see langword="null"/> until it could be taken from the settings file.
    /// </summary>
    private bool? _renderAnnotations;

    public PdfRenderingService(IPdfWorkerPoolService pdfWorkerPoolService, ISettingsService settingsService) {
        _pdfWorkerPoolService = pdfWorkerPoolService;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Although pageIndex is nullable, a null index is rejected below. The scale multiplies the
    /// page size to give the pixel size: a page 612 wide rendered at scale 1.5 becomes 918 pixels
    /// wide.
    /// </summary>
    public async Task<Stream> GetRenderedPage(IFile fileModel, int? pageIndex, double scale = 1.0, bool offloadProcessing = true, IReadOnlyCollection<Guid>? hiddenObjectIds = null) {
        // The wait comes before any validation, so even an invalid request holds until drawing is
        // released.
        await DrawingHold.WhenReleasedAsync().ConfigureAwait(false);

        // The tag every embedded object of those objects carries into the saved file. The worker sees the file by path, not the
        // objects of the canvases, so they can only be hidden by their tag there.
        var hiddenObjectTags = hiddenObjectIds is { Count: > 0 } ? hiddenObjectIds.Select(Editor.SavedObjects.SavedCanvasObjects.Tag).ToList() : null;

        // Validate model type
        if(fileModel is not PDFFileModel pdfFileModel)
            throw new ArgumentServiceException("FileMustBePdf", nameof(fileModel));

        // Validate parameters
        if(!pageIndex.HasValue || pageIndex < 0 || pageIndex >= fileModel.NumPages)
            throw new ArgumentServiceException("SpecifiedPageNumberNotAvailable");

        // The existence check runs before either path, so a missing file is reported the same way
        // whether or not processing is offloaded.
        if(!File.Exists(pdfFileModel.FullFileName))
            throw new FileMissingServiceException(pdfFileModel.FullFileName);

        bool renderAnnotations = await RenderAnnotationsAsync();

        if(offloadProcessing) {
            // The worker gets only the path and the model's password, so it opens the file itself
            // and must be able to read it by that path.
            var request = new RenderPageRequest {
                FilePath = fileModel.FullFileName,
                PageIndex = pageIndex.Value,
                Scale = scale,
                RenderAnnotations = renderAnnotations,
                Password = pdfFileModel.Password,
                HiddenObjectTags = hiddenObjectTags
            };

            // Any reply that is not a render response is rejected, even one of another known
            // response type.
            PDFResponse response = await _pdfWorkerPoolService.QueueRequestAsync(request);
            if(response is not RenderPageResponse renderResponse)
                throw new InvalidOperationServiceException("IncorrectResponseTypeReceivedFromWorker");

            // The bytes the worker encoded, copied into an open stream for the caller.
            MemoryStream renderedStream = new MemoryStream();
            // The worker's bytes are copied into a fresh stream and rewound, so the caller reads
            // from the start.
            await renderedStream.WriteAsync(renderResponse.ImageData);
            renderedStream.Position = 0;
            return renderedStream;
        }

        // Each local render opens the file again and disposes the document and page before
        // returning. The returned stream stays usable because the PNG bytes are copied into it
        // first.
        using(PdfDocument document = OpenDocument(pdfFileModel.FullFileName, pdfFileModel.Password))
        using(PdfPage page = document.GetPage((int)pageIndex)) {
            // Tagged objects are removed from this page object before rendering, with the tags put
            // in a set for lookups.
            if(hiddenObjectTags != null)
                page.RemoveTaggedObjects(hiddenObjectTags.ToHashSet());

            // For example, a page width of 595 at scale 0.5 gives 297.5, which Math.Round turns
            // into 298 using banker's rounding to the even neighbour.
            int targetWidth = (int)Math.Round(page.Width * scale);
            int targetHeight = (int)Math.Round(page.Height * scale);

            using SKBitmap bitmap = page.RenderSkia(targetWidth, targetHeight, renderAnnotations ? PdfRenderFlags.LcdText | PdfRenderFlags.Annotations : PdfRenderFlags.LcdText);
            using SKImage image = SKImage.FromBitmap(bitmap);
            using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
            MemoryStream renderedStream = new MemoryStream();
            data.SaveTo(renderedStream);
            renderedStream.Position = 0;
            return renderedStream;
        }
    }

    /// <summary>
    /// Only the cached read is dropped; the last value read is kept as the fallback. Renders
    /// already awaiting the old task still get its result.
    /// </summary>
    public void ForgetSettings() {
        lock(_settingsGate)
            _renderAnnotationsRead = null;
    }

    /// <summary>
    /// Whether annotations should be rendered: read from the settings file only the first time it's needed, an unreadable one
    /// meaning the value last read, or <see langword="true"/> when none was.
    /// </summary>
    private async Task<bool> RenderAnnotationsAsync() {
        // The task is taken or started under the lock so that concurrent renders share one read.
        // It is awaited outside the lock, since await cannot sit inside a lock block.
        Task<bool> read;
        lock(_settingsGate)
            read = _renderAnnotationsRead ??= _settingsService.ReadSettingAsync<bool>("GeneralSettings.RenderPdfAnotations");

        try {
            bool renderAnnotations = await read;
            // Each successful read becomes the fallback for later failed reads.
            _renderAnnotations = renderAnnotations;
            return renderAnnotations;
        } catch(Exception) {
            lock(_settingsGate)
                // Clear the failed read, unless another one has already replaced it, for the next to have a chance.
                if(ReferenceEquals(_renderAnnotationsRead, read))
                    _renderAnnotationsRead = null;

            // Used until the setting can be taken from the settings file again.
            return _renderAnnotations ?? true;
        }
    }

    /// <summary>
    /// Opens the PDF for rendering - with <paramref name="password"/> when it has one.
    /// </summary>
    /// <exception cref="FileMissingServiceException">The PDF file wasn't found.</exception>
    private static PdfDocument OpenDocument(string path, string? password) {
        // Only file-not-found failures are translated; others, such as a password error, reach the
        // caller unchanged.
        try {
            return new PdfDocument(path, password);
        } catch(Exception exception) when(ErrorResponse.IsFileNotFound(exception)) {
            throw new FileMissingServiceException(path, exception);
        }
    }
}
