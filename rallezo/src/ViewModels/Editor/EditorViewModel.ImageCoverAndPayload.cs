/*
 * Adds new canvas objects to the open page and puts object models on the clipboard. For an image,
 * it asks the user to pick one image file, then loads its stream into an image object with the
 * MIME type from the file extension, the page size and the page index. A history step is recorded
 * and the object is added only if loading succeeds. For an area cover, it builds a white,
 * unselectable rectangle or freeform shape from the current selected region and limits it to one
 * page of the given file. Copying wraps a model together with the current canvas size, serialises
 * it to JSON and passes the text to the clipboard interaction.
 */
using Avalonia.Media;
using Avalonia.Platform.Storage;
using rallezo.Context.History;
using rallezo.Infrastructure.Helpers;
using rallezo.Interactions;
using rallezo.Services;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming.Models;
using rallezo.Utilities;
using rallezo.Utilities.Extensions;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;
using System;
using System.IO;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor;

public partial class EditorViewModel : ViewModelBase, IActivatableViewModel
{
    /// <summary>
    /// Returns without any change when no PDF file is selected, when the picker is cancelled or
    /// returns no file, or when the factory does not produce an image object.
    /// </summary>
    async Task AddImageCanvasObjectAsync(bool isInPageTemplate)
    {
        if (_filesContext.SelectedFile is not PDFFileModel selectedFile)
            return;

        var pageSize = _pdfDrawingService.GetPageSize(selectedFile, _filesContext.PageIndex);

        var options = new FilePickerOpenOptions
        {
            Title = _translationSource["ChooseImage"],
            AllowMultiple = false,
            FileTypeFilter = [FilePickerTypes.Images]
        };

        var result = await Interactions.Interactions.ShowFilePicker.Handle(options);

        if (result is null || result.Count == 0)
            return;

        var selectedImagefile = result[0];

        if (_canvasObjectFactory(CanvasObjectType.Image) is ImageCanvasObject imageCanvasObject)
        {
            // The await using keeps the stream open during initialisation and disposes it on every
            // exit from this block, including the early return after an error.
            await using Stream streamContent = await selectedImagefile.OpenReadAsync();

            var extension = Path.GetExtension(selectedImagefile.Name);

            var contentType = ContentTypesUtility.GetMimeType(extension);

            try
            {
                await imageCanvasObject.InitialiseAsync(
                    streamContent,
                    contentType,
                    selectedImagefile.Name,
                    pageSize.Width,
                    pageSize.Height,
                    _filesContext.PageIndex,
                    _filesContext.SelectedFile.FullFileName,
                    isInPageTemplate);
            }
            catch (ServiceException exServiceException)
            {
                // A service error is shown to the user and the method ends before any history step
                // or object is added.
                await Notifier.NotifyGenericErrors(_translationSource, exServiceException);
                return;
            }

            // History is pushed only after the image loads, so a failed load leaves no empty undo
            // entry.
            HistoryContext.PushHistory(HistoryDescription.AddObjects);

            AddCanvasObject(imageCanvasObject);
        }
    }
    
    public async Task AddAreaCoverForTextCanvasObject(int pageNumber, string specifiedFullFileName, int numPages)
    {
        // Does nothing while editing is not allowed, so neither history nor a shape is added.
        if (!CanEditNow)
            return;

        HistoryContext.PushHistory(HistoryDescription.DeleteObjects);
        
        ShapeCanvasObjectModel model;
        
        // A lasso selection gives a freeform shape that carries the region outline. Any other
        // selection gives a plain rectangle with the same bounds.
        if(!IsLassoRegion)
            model = new RectangleCanvasObjectModel();
        else
        {
            model = new FreeformCanvasObjectModel
            {
                Outline = SelectedRegionOutline
            };
        }
        
        model.Id = Guid.NewGuid();
        model.WidthPdfUnits = SelectedRegionWidth;
        model.HeightPdfUnits = SelectedRegionHeight;
        model.RelativeXPdfUnits = SelectedRegionLeft;
        model.RelativeYPdfUnits = SelectedRegionTop;
        model.PositionAnchor = Domain.Entities.PageLocation.TopLeft;
        model.PagesToAddTo = Domain.Entities.PagesToAddTo.CurrentPage;
        // The cover is limited to a single page through a one-element page range, and to one file
        // through FileScope.SingleFile and the given full file name.
        model.SpecifiedPageRange = PageRangeHelper.GetPageRangeStringFromPageNumbers(new[] {pageNumber});
        model.FileScope = Domain.Entities.FileScope.SingleFile;
        model.SpecifiedFullFileName = specifiedFullFileName;
        // Fill and stroke are both white with zero stroke width, so the shape has no visible edge.
        // IsSelectable false keeps the user from selecting it afterwards.
        model.FillHexColor = Colors.White.ToHexString();
        model.StrokeHexColor = Colors.White.ToHexString();
        model.StrokeWidth = 0;
        model.IsSelectable = false;
        
        ICanvasObject canvasObject = CanvasObject.FromModel(
            model,
            _serviceProvider,
            CanvasWidth,
            CanvasHeight, 
            pageNumber, 
            numPages, 
            false);

        AddCanvasObject(canvasObject);
    }

    private async Task CopyCanvasObjectModelAsync(CanvasObjectModel model, ClipboardMethod creationMethod)
    {
        // Stores the canvas size that the model's coordinates belong to, together with the
        // creation method.
        var payload = new ClipboardPayload(model, CanvasWidth, CanvasHeight, creationMethod);
        var json = JsonSerializer.Serialize(payload);
        if (json is not null)
            await Interactions.Interactions.CopyCanvasObjectModel.Handle(json);
    }
}

/// <summary>
/// Payload written to the clipboard when a canvas object is copied.
/// </summary>
public sealed class ClipboardPayload(
    CanvasObjectModel item,
    double sourceCanvasWidth,
    double sourceCanvasheight,
    ClipboardMethod creationMethod)
{
    /// <summary>
    /// AppId and Version are computed, read-only properties, and System.Text.Json still writes them
    /// out, so the JSON always carries them alongside the model.
    /// </summary>
    public string AppId => "rallezo";
    public int Version => 1;
    public double SourceCanvasWidth { get; init; } = sourceCanvasWidth;
    public double SourceCanvasHeight { get; init; } = sourceCanvasheight;
    public CanvasObjectModel Item { get; init; } = item;
    public ClipboardMethod CreationMethod {get; init;}= creationMethod;
}
