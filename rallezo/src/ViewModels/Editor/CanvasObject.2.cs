/*
 * Base view model for objects placed on an editor canvas, with a factory that rebuilds them from
 * stored models. FromModel has CreateCanvasObject pick a concrete subclass from the model's
 * runtime type. It then sets the shared id, page, file, visibility, selectability and canvas-size
 * values, and copies position, size and the fields specific to each object kind. Every settable
 * property raises ReactiveUI change notifications. Changing the canvas width or height also
 * announces X or Y, and three observables follow LengthUnit for unit-dependent bindings.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Extensions;
using rallezo.Services.FileNaming;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;

namespace rallezo.ViewModels.Editor;

/// <summary>
/// Subclasses supply position, hit testing and ToModel. This class keeps the page and file
/// targeting, selection and layering state.
/// </summary>
public abstract class CanvasObject : ReactiveObject, ICanvasObject
{
    protected ISettingsService _settingsService;
    protected IEditorService _editorService;
    protected double _canvasWidth;
    private double _canvasHeight;
    public bool _isSelected;
    /// <summary>
    /// New objects are selectable by default. FromModel overwrites this with the model's value.
    /// </summary>
    public bool _isSelectable = true;
    private int _zIndex;
    private PagesToAddTo _pagesToAddTo;
    private string _specifiedPageRange = "";
    private string _specifiedFullFileName = "";
    private FileScope _fileScope;
    protected string _lengthUnitGroupName = "Unit";
    public bool _isVisible;
    public bool _isInPageTemplate;
    /// <summary>
    /// Millimeters is the starting unit, so MillimetersVisible emits true until LengthUnit changes.
    /// </summary>
    LengthUnit _lengthUnit = LengthUnit.Millimeters;

    protected CanvasObject(ISettingsService settingsService, IEditorService editorService)
    {
        _settingsService = settingsService;
        _editorService = editorService;

        // Initialize derived properties
        MillimetersVisible = this.WhenAnyValue(vm => vm.LengthUnit)
            .Select(lu => lu == LengthUnit.Millimeters);
        // WhenAnyValue emits the current unit on subscription and again on each change. At most
        // one of the three observables is true at a time.
        CentimetersVisible = this.WhenAnyValue(vm => vm.LengthUnit)
            .Select(lu => lu == LengthUnit.Centimeters);
        InchesVisible = this.WhenAnyValue(vm => vm.LengthUnit)
            .Select(lu => lu == LengthUnit.Inches);
    }

    /// <summary>
    /// pageNumber and numPages are used only to work out IsVisible. A non-null
    /// specifiedFullFileName or specifiedPageRange replaces the model's own value.
    /// </summary>
    public static ICanvasObject FromModel(CanvasObjectModel model, IServiceProvider serviceProvider, double canvasWidth, double canvasHeight, int pageNumber, int numPages, bool isInPageTemplate = false, string? specifiedFullFileName = null, string? specifiedPageRange = null)
    {
        var canvasObject = CreateCanvasObject(model, serviceProvider);

        // Set the main properties of the object
        canvasObject.Id = model.Id;
        canvasObject.PagesToAddTo = model.PagesToAddTo;
        // The fallback only applies when the override is null. A null override with a model range
        // of "  " gives "1", but an override of "" is kept as "".
        canvasObject.SpecifiedPageRange = specifiedPageRange ?? (!string.IsNullOrWhiteSpace(model.SpecifiedPageRange) ? model.SpecifiedPageRange : "1"); // use given range otherwise page 1
        canvasObject.FileScope = model.FileScope;
        canvasObject.SpecifiedFullFileName = specifiedFullFileName ?? model.SpecifiedFullFileName;
        // This must come after the range is resolved above. Visibility is computed once here and
        // this method does not update it later.
        canvasObject.IsVisible = model.PagesToAddTo.IsVisibleOnPage(canvasObject.SpecifiedPageRange, pageNumber, numPages);
        canvasObject.IsInPageTemplate = isInPageTemplate;
        canvasObject.IsSelectable = model.IsSelectable;
        // Each canvas size setter also raises a change for X or Y, even when the size is
        // unchanged.
        canvasObject.CanvasWidth = canvasWidth;
        canvasObject.CanvasHeight = canvasHeight;

        // Position
        if (canvasObject is RectangleSelectingCanvasObject rsco)
        {
            // A rectangle-selecting object built from a non-rectangular model keeps its default
            // anchor, size and position.
            if (model is RectangularCanvasObjectModel rcom)
            {
                rsco.PositionAnchor = model.PositionAnchor;
                rsco.Width = rcom.WidthDeviceIndependentPixels;
                rsco.Height = rcom.HeightDeviceIndependentPixels;
                rsco.RelativeX = model.RelativeXDeviceIndependentPixels;
                rsco.RelativeY = model.RelativeYDeviceIndependentPixels;
            }
        }

        // Special per-type properties
        if (canvasObject is TextCanvasObject textCanvasObject && model is TextFormattingCanvasObjectModel tfcom)
        {
            // GetRequiredService throws if IFontService is not registered.
            var fontService = serviceProvider.GetRequiredService<IFontService>();
            var fonts = fontService.Fonts;

            // Text (if it is the right type)
            if (model is TextCanvasObjectModel tcom)
            {
                textCanvasObject.Text = tcom.Text;
            }
            // Loaded text objects always start out of edit mode.
            textCanvasObject.IsEditing = false;

            // Formatting
            textCanvasObject.IsItalic = tfcom.IsItalic;
            textCanvasObject.IsBold = tfcom.IsBold;
            // An unparsable hex string leaves FontColor at the object's existing value.
            if (Color.TryParse(tfcom.HexColor, out var color))
            {
                textCanvasObject.FontColor = color;
            }
            // The fonts are appended to the object's collection so its font list can offer every
            // available font.
            textCanvasObject.Fonts.AddRange(fonts);
            // The first font whose name matches is used, otherwise the first available one. First
            // throws if the font list is empty.
            textCanvasObject.Font = fonts.Where(x => x.Name == tfcom.Font).FirstOrDefault() ?? fonts.First();
            textCanvasObject.FontSize = tfcom.FontSize;
            textCanvasObject.TextAlignment = tfcom.TextAlignment.ToAvalonia();
        }

        if (canvasObject is PartNumbersCanvasObject pncanvasObject && model is PartNumbersCanvasObjectModel pncom)
        {
            pncanvasObject.TotalStyle = pncom.TotalStyle;
            pncanvasObject.FractionBarDisplayType = pncom.FractionBarDisplayType;
        }

        if (canvasObject is WorkDetailsCanvasObject wdco && model is WorkDetailsCanvasObjectModel wdcom)
        {
            wdco.TextTemplate = wdcom.TextTemplate;
        }

        if (canvasObject is ImageCanvasObject imgCanvasObject && model is ImageCanvasObjectModel imgCom)
        {
            // The stored bytes are wrapped in a stream, and a null ImageData makes MemoryStream
            // throw.
            using (var ms = new MemoryStream(imgCom.ImageData))
            {
                var bitmap = new Bitmap(ms); // load inside 'using'
                imgCanvasObject.Image = bitmap;
                // Missing content type or file name become empty strings, so the view model never
                // holds null here.
                imgCanvasObject.ImageContentType = imgCom.ImageContentType ?? "";
                imgCanvasObject.ImageFileName = imgCom.ImageFileName ?? "";
            }
        }

        if (canvasObject is RectangleCanvasObject rectangleCanvasObject && model is RectangleCanvasObjectModel rectangleCanvasObjectModel)
        {
            // Fill and stroke are parsed separately, so one bad hex value leaves only that color
            // unchanged.
            if (Color.TryParse(rectangleCanvasObjectModel.FillHexColor, out var fillColor))
            {
                rectangleCanvasObject.FillColor = fillColor;
            }
            if (Color.TryParse(rectangleCanvasObjectModel.StrokeHexColor, out var strokeColor))
            {
                rectangleCanvasObject.StrokeColor = strokeColor;
            }
            rectangleCanvasObject.StrokeWidth = rectangleCanvasObjectModel.StrokeWidth;
        }

        // Return the object
        return canvasObject;
    }

    /// <summary>
    /// All four services are resolved on every call, whichever subclass is built. PartInstruments
    /// objects get no per-type fields in FromModel beyond the shared ones.
    /// </summary>
    private static CanvasObject CreateCanvasObject(CanvasObjectModel model, IServiceProvider serviceProvider)
    {
        var settingsService = serviceProvider.GetRequiredService<ISettingsService>();
        var editorService = serviceProvider.GetRequiredService<IEditorService>();
        var langSource = serviceProvider.GetRequiredService<TranslationSource>();
        var fileService = serviceProvider.GetRequiredService<IFileService>();

        // The first matching arm wins, and an unlisted model type throws NotSupportedException.
        return model switch
        {
            TextCanvasObjectModel => new TextCanvasObject(settingsService, editorService, langSource),
            PartNumbersCanvasObjectModel => new PartNumbersCanvasObject(settingsService, editorService, langSource),
            PartInstrumentsCanvasObjectModel => new PartInstrumentsCanvasObject(settingsService, editorService, langSource),
            WorkDetailsCanvasObjectModel => new WorkDetailsCanvasObject(settingsService, editorService, fileService, langSource),
            ImageCanvasObjectModel => new ImageCanvasObject(settingsService, editorService, langSource),
            RectangleCanvasObjectModel => new RectangleCanvasObject(settingsService, editorService, langSource),
            _ => throw new NotSupportedException()
        };
    }

    public Guid Id { get; set; }

    public abstract double X { get; set; }

    public abstract double Y { get; set; }

    /// <summary>
    /// Subclasses decide how a click point in canvas coordinates maps onto their shape.
    /// </summary>
    public abstract bool IsClickInsideBounds(double x, double y);

    /// <summary>
    /// Kept separate from IsClickInsideBounds so callers can tell a handle grab from a plain hit.
    /// </summary>
    public abstract bool IsClickInsideSelectionHandle(double clickX, double clickY);

    public double CanvasWidth
    {
        get => _canvasWidth;
        set
        {
            this.RaiseAndSetIfChanged(ref _canvasWidth, value);
            // X is announced after the width is stored, so bindings that re-read X see the new
            // canvas width.
            this.RaisePropertyChanged(nameof(X)); // Notify that X has changed
        }
    }

    public double CanvasHeight
    {
        get => _canvasHeight;
        set
        {
            this.RaiseAndSetIfChanged(ref _canvasHeight, value);
            // Y is announced after the height is stored, so bindings that re-read Y see the new
            // canvas height.
            this.RaisePropertyChanged(nameof(Y)); // Notify that Y has changed
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => this.RaiseAndSetIfChanged(ref _isSelected, value);
    }

    public bool IsSelectable
    {
        get => _isSelectable;
        set => this.RaiseAndSetIfChanged(ref _isSelectable, value);
    }

    public int ZIndex
    {
        get => _zIndex;
        set => this.RaiseAndSetIfChanged(ref _zIndex, value);
    }

    /// <summary>
    /// FromModel combines this with SpecifiedPageRange and the page number to decide IsVisible.
    /// </summary>
    public PagesToAddTo PagesToAddTo
    {
        get => _pagesToAddTo;
        set => this.RaiseAndSetIfChanged(ref _pagesToAddTo, value);
    }

    /// <summary>
    /// FromModel always sets this to a range string, defaulting to "1" when neither an override nor
    /// the model supplies one.
    /// </summary>
    public string SpecifiedPageRange
    {
        get => _specifiedPageRange;
        set => this.RaiseAndSetIfChanged(ref _specifiedPageRange, value);
    }

    public FileScope FileScope
    {
        get => _fileScope;
        set => this.RaiseAndSetIfChanged(ref _fileScope, value);
    }

    public string SpecifiedFullFileName
    {
        get => _specifiedFullFileName;
        set => this.RaiseAndSetIfChanged(ref _specifiedFullFileName, value);
    }


    public bool IsVisible
    {
        get => _isVisible;
        set => this.RaiseAndSetIfChanged(ref _isVisible, value);
    }

    public abstract CanvasObjectModel ToModel();

    public LengthUnit LengthUnit
    {
        get => _lengthUnit;
        set => this.RaiseAndSetIfChanged(ref _lengthUnit, value);
    }

    /// <summary>
    /// This reads the protected field, so a subclass can change the group name by assigning
    /// _lengthUnitGroupName.
    /// </summary>
    public string LengthUnitGroupName => _lengthUnitGroupName;

    public IObservable<bool> MillimetersVisible { get; set; }
    public IObservable<bool> CentimetersVisible { get; set; }
    public IObservable<bool> InchesVisible { get; set; }

    /// <summary>
    /// FromModel sets this from its isInPageTemplate argument, which defaults to false.
    /// </summary>
    public bool IsInPageTemplate
    {
        get => _isInPageTemplate;
        set => this.RaiseAndSetIfChanged(ref _isInPageTemplate, value);
    }
}
