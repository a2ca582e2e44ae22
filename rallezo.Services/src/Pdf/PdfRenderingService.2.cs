/*
 * Renders one PDF page to a PNG image stream. After checking the file type and page index and
 * reading the annotation setting, it either sends a render request to the worker pool and copies
 * the returned bytes into a new MemoryStream, or renders in-process with PdfiumLight and
 * SkiaSharp. On both paths the caller receives a stream positioned at 0 and is responsible for
 * disposing it.
 */
using Newtonsoft.Json.Linq;
using rallezo.Services.Exceptions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Settings;
using rallezo.Shared;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using PdfiumLight;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace rallezo.Services.Pdf
{
    public class PdfRenderingService(IPdfWorkerPoolService pdfWorkerPoolService, ISettingsService settingsService) : IPdfRenderingService
    {
        private readonly IPdfWorkerPoolService _pdfWorkerPoolService = pdfWorkerPoolService;
        private readonly ISettingsService _settingsService = settingsService;

        public async Task<Stream> GetRenderedPage(IFile fileModel, int? pageIndex, double scale = 1.0, bool offloadProcessing = true)
        {
            if (fileModel is not PDFFileModel pdfFileModel)
            {
                throw new ArgumentServiceException("FileMustBePdf", [nameof(fileModel)]);
            }
            // pageIndex is zero-based: with NumPages 3, the values 0 to 2 pass, while null, -1 and
            // 3 throw.
            if (pageIndex is null || pageIndex < 0 || pageIndex >= fileModel.NumPages)
            {
                throw new ArgumentServiceException("SpecifiedPageNumberNotAvailable", []);
            }
            // When this is true, annotations are drawn as well as LCD-optimised text, on both the
            // worker path and the in-process path.
            var renderAnnotations = await _settingsService.ReadSettingAsync<bool>("GeneralSettings.RenderPdfAnotations");
            if (offloadProcessing)
            {
                RenderPageRequest request = new RenderPageRequest { FilePath = fileModel.FullFileName, PageIndex = pageIndex.Value, Scale = scale, RenderAnnotations = renderAnnotations };
                var response = await _pdfWorkerPoolService.QueueRequestAsync(request);
                // Any response subtype other than a render response is treated as an error rather
                // than being cast.
                if(response is not RenderPageResponse renderPageResponse)
                {
                    throw new InvalidOperationServiceException("IncorrectResponseTypeReceivedFromWorker", []);
                }
                MemoryStream stream = new MemoryStream();
                // note - the other option was having stream as a member variable to the response object - but then we would need to manually dispose this after the response object is serialised.
                // this seems like an easier solution
                await stream.WriteAsync(renderPageResponse.ImageData, 0, renderPageResponse.ImageData.Length);
                // Rewinds the stream so the caller reads from the start, not from the end of the
                // bytes just written.
                stream.Position = 0;
                return stream;
            }
            using (PdfiumLight.PdfDocument document = new PdfiumLight.PdfDocument(pdfFileModel.FullFileName))
            using (PdfiumLight.PdfPage page = document.GetPage(pageIndex.Value))
            {
                // The target pixel size is the page size times scale, rounded: a 612 by 792 page
                // at scale 1.5 gives 918 by 1188.
                int targetWidth = (int)Math.Round((double)page.Width * (double)scale);
                int targetHeight = (int)Math.Round((double)page.Height * (double)scale);
                
                using (SKBitmap bitmap = page.RenderSkia(targetWidth, targetHeight, renderAnnotations ? PdfRenderFlags.LcdText | PdfRenderFlags.Annotations : PdfRenderFlags.LcdText))
                {
                    using (SKImage image = SKImage.FromBitmap(bitmap))
                    {
                        using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
                        {
                            // This stream is not disposed here because ownership passes to the
                            // caller; the bitmap, image and encoded data are released on return.
                            MemoryStream stream = new MemoryStream();
                            data.SaveTo(stream);
                            stream.Position = 0;
                            return stream;
                        }
                    }
                }
            }
        }

    }
}
