/*
 * Turns an uploaded image into a positioned canvas object and back into a storable model.
 * InitialiseAsync first fetches the stored image-object defaults from the editor service. It then
 * decodes the stream into a Bitmap, converting TIFF input through SkBitmapHelpers first, and
 * copies anchor, scope, width and offsets from those defaults. Height is derived from the bitmap's
 * aspect ratio. ToModel reads Image, so it relies on InitialiseAsync (or another setter of Image)
 * having run first.
 */
using Avalonia.Media.Imaging;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Settings;
using ReactiveUI;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public class ImageCanvasObject : RectangleSelectingCanvasObject
{
    public ImageCanvasObject(ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource) : base(settingsService, editorService, translationSource)
    {
    }

    private string _imageFileName;
    public string ImageFileName
    {
        get => _imageFileName;
        set => this.RaiseAndSetIfChanged(ref _imageFileName, value);
    }
    private string _imageContentType;
    public string ImageContentType
    {
        get => _imageContentType;
        set => this.RaiseAndSetIfChanged(ref _imageContentType, value);
    }

    private Bitmap _image;
    public Bitmap Image
    {
        get => _image;
        set => this.RaiseAndSetIfChanged(ref _image, value);
    }

    public virtual async Task InitialiseAsync(Stream stream, string contentType, string fileName, double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isInPageTemplate = false)
    {
        // The defaults are fetched before any property is assigned, so a missing default model
        // throws while the object is still untouched.
        var image = await _editorService.GetImageCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.ImageCanvasObjectId);
        if (image is null) throw new InvalidOperationException("Error");

        Id = Guid.NewGuid();
        // Only the exact content type "image/tiff" is converted into a new stream; every other
        // type is decoded straight from the caller's stream.
        var imageStream = contentType == "image/tiff" ? SkBitmapHelpers.GetBitmapStreamFromTiffStream(stream) : stream;
        if (imageStream is null) throw new InvalidOperationException("Error");

        try
        {
            Image = new Bitmap(imageStream);
        }
        finally
        {
            // Only the converted stream created here is disposed; the caller's stream is not
            // disposed by this method.
            if (!ReferenceEquals(imageStream, stream)) imageStream.Dispose();
        }
        ImageContentType = contentType;
        ImageFileName = fileName;
        PositionAnchor = image.PositionAnchor;
        // Inside a page template the object is pinned to the identified file page in any file,
        // overriding the stored defaults.
        PagesToAddTo = isInPageTemplate ? PagesToAddTo.IdentifiedFilePageOnly : image.PagesToAddTo;
        FileScope = isInPageTemplate ? FileScope.AnyFile : image.FileScope;
        SpecifiedPageRange = (pageIndex + 1).ToString(); // just one page as this is an uploaded image and no page range would be specified
        SpecifiedFullFileName = fullFileName;
        // Width and Height are set before RelativeX/RelativeY and the canvas size, because the
        // size setters rewrite RelativeX/RelativeY to keep X fixed; the later assignments then
        // overwrite that with the stored offsets.
        Width = image.WidthDeviceIndependentPixels;
        // Example: an 800 by 400 bitmap gives a ratio of 2, so a default width of 192 yields a
        // height of 96.
        var imageAspectRatio = Image.Size.Width / Image.Size.Height;

        Height = image.WidthDeviceIndependentPixels / imageAspectRatio;
        RelativeX = image.RelativeXDeviceIndependentPixels;
        RelativeY = image.RelativeYDeviceIndependentPixels;
        CanvasWidth = canvasWidth;
        CanvasHeight = canvasHeight;
        IsInPageTemplate = isInPageTemplate;
    }

    public override CanvasObjectModel ToModel()
    {
        // The bitmap is re-encoded into bytes here, so the model carries image data independent of
        // the live Bitmap.
        using var memoryStream = new MemoryStream();
        Image.Save(memoryStream);

        // Unlike the base model, this one also carries page range, file scope, full file name,
        // selectability and the image bytes, name and content type.
        var m = new ImageCanvasObjectModel
        {
            Id = Id,
            WidthDeviceIndependentPixels = Width,
            HeightDeviceIndependentPixels = Height,
            RelativeXDeviceIndependentPixels = RelativeX,
            RelativeYDeviceIndependentPixels = RelativeY,
            PositionAnchor = PositionAnchor,
            PagesToAddTo = PagesToAddTo,
            SpecifiedPageRange = SpecifiedPageRange,
            FileScope = FileScope,
            SpecifiedFullFileName = SpecifiedFullFileName,
            ImageData = memoryStream.ToArray(),
            ImageFileName = ImageFileName,
            ImageContentType = ImageContentType,
            IsSelectable = IsSelectable
        };

        return m;
    }
}
