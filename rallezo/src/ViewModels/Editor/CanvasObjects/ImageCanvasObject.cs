/*
 * Holds an image placed on a page: the decoded bitmap, its file name and content type, plus the
 * placement it inherits from the rectangle-selecting base. InitialiseAsync seeds a new object from
 * the stored default image model. It decodes the stream through ReadImage and sizes the box so the
 * height follows the image's aspect ratio. ToModel turns the object back into an
 * ImageCanvasObjectModel, re-encoding the bitmap into bytes unless the caller asks to leave them
 * out.
 */
using Avalonia.Media.Imaging;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.Helpers;
using rallezo.Services.Settings;
using ReactiveUI;
using System;
using System.IO;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor.CanvasObjects;

public class ImageCanvasObject(ISettingsService settingsService, IEditorService editorService, TranslationSource translationSource) : RectangleSelectingCanvasObject(settingsService, editorService, translationSource)
{
    private string? _imageFileName;
    private string? _imageContentType;
    private Bitmap? _image;

    public string? ImageFileName
    {
        get => _imageFileName;
        set => this.RaiseAndSetIfChanged(ref _imageFileName, value);
    }

    public string? ImageContentType
    {
        get => _imageContentType;
        set => this.RaiseAndSetIfChanged(ref _imageContentType, value);
    }

    public Bitmap? Image
    {
        get => _image;
        set => this.RaiseAndSetIfChanged(ref _image, value);
    }

    /// <summary>
    /// Builds the full view model from a stream without going through the database layer. Used
    /// when the caller holds the image and the surface dimensions in hand and wants a ready to
    /// render canvas object back. If the model cannot be loaded, an exception is thrown as
    /// something has gone badly wrong.
    /// </summary>
    public virtual async Task InitialiseAsync(Stream stream, string contentType, string fileName, double canvasWidth, double canvasHeight, int pageIndex, string fullFileName, bool isInPageTemplate = false)
    {
        // The stored default image model supplies the anchor, page scope, width and offsets; if it
        // is missing, the method throws before any property is set.
        ImageCanvasObjectModel imageCanvasObjectModel = await _editorService.GetImageCanvasObjectModelByIdAsync(DefaultCanvasObjectSettings.ImageCanvasObjectId) ?? throw new InvalidOperationException("Error");

        Id = Guid.NewGuid();
        // ReadImage throws ArgumentServiceException for input it cannot decode, and that exception
        // escapes this method.
        Image = ReadImage(stream, contentType);
        ImageContentType = contentType;
        ImageFileName = fileName;
        PositionAnchor = imageCanvasObjectModel.PositionAnchor;
        // Objects in a page template are pinned to the selected page and the current file,
        // whatever the defaults say.
        PagesToAddTo = isInPageTemplate ? PagesToAddTo.CurrentPage : imageCanvasObjectModel.PagesToAddTo;
        FileScope = isInPageTemplate ? FileScope.SingleFile : imageCanvasObjectModel.FileScope;
        // The page range is one-based text, so a pageIndex of 0 becomes "1".
        SpecifiedPageRange = (pageIndex + 1).ToString();
        SpecifiedFullFileName = fullFileName;
        Width = imageCanvasObjectModel.WidthPdfUnits;
        // Width comes from the default and height follows the image shape: an 800 by 400 bitmap
        // gives a ratio of 2, so a default width of 200 yields a height of 100.
        double imageAspectRatio = Image.Size.Width / Image.Size.Height;
        Height = imageCanvasObjectModel.WidthPdfUnits / imageAspectRatio;
        RelativeX = imageCanvasObjectModel.RelativeXPdfUnits;
        RelativeY = imageCanvasObjectModel.RelativeYPdfUnits;
        CanvasWidth = canvasWidth;
        CanvasHeight = canvasHeight;
        IsInPageTemplate = isInPageTemplate;
    }

    private static Bitmap ReadImage(Stream stream, string contentType)
    {
        try
        {
            // TIFF is not handed to Bitmap directly; the helper converts it to another stream
            // first, and a null result falls through to the throw below.
            if (contentType == "image/tiff")
            {
                using Stream? png = SkBitmapHelpers.GetBitmapStreamFromTiffStream(stream);
                if (png != null)
                {
                    return new Bitmap(png);
                }
            }
            else
            {
                return new Bitmap(stream);
            }
        }
        catch (Exception)
        {
            /* Whilst not perfect, we'll assume decode() could not decode the file */
        }

        // Reached on any decode failure or a null TIFF conversion. The message key is
        // "ImageFileDamaged" when the content type claims to be an image and "FileMustBeImage"
        // otherwise.
        throw new ArgumentServiceException(
                      contentType.StartsWith("image/")
                                              ? "ImageFileDamaged"
                                              : "FileMustBeImage");
    }

    // the base call always resolves the full image so saving never loses data. Callers that do not need the bytes should invoke the overload directly and ask for the light version instead.
    public override CanvasObjectModel ToModel()
    {
        return ToModel(true);
    }

    // Leaves the image bytes empty when includeImage is false.
    public ImageCanvasObjectModel ToModel(bool includeImage)
    {
        using MemoryStream memoryStream = new MemoryStream();
        // Image must already be set on this path, so it relies on InitialiseAsync or an earlier
        // assignment having run.
        if (includeImage)
        {
            Image!.Save(memoryStream);
        }

        // Size and offsets are taken from the current view values, so a resized or moved image is
        // saved with its new placement.
        return new ImageCanvasObjectModel
        {
            Id = Id,
            WidthPdfUnits = Width,
            HeightPdfUnits = Height,
            RelativeXPdfUnits = RelativeX,
            RelativeYPdfUnits = RelativeY,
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
    }
}
