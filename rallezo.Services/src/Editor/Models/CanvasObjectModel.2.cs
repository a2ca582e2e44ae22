/*
 * Base model for objects placed on a canvas, serialized polymorphically by System.Text.Json under
 * the discriminators listed on the class. The horizontal and vertical offsets are each held once
 * as a UnitsNet Length. Several properties expose each offset in a different unit, and all of them
 * read and write the same field. FromEntity builds the subclass that matches a domain entity,
 * copying its type-specific fields first and then the fields every canvas object shares.
 */
using System.Text.Json.Serialization;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Infrastructure.Helpers;
using UnitsNet;

namespace rallezo.Services.Editor.Models;

/// <summary>
/// The discriminator strings appear in the JSON and pick the subclass to create when reading into
/// CanvasObjectModel. Renaming one breaks JSON that already uses the old name. By default,
/// serializing a subclass not listed here through the base type fails.
/// </summary>
[JsonDerivedType(typeof(TextCanvasObjectModel), "text")]
[JsonDerivedType(typeof(ImageCanvasObjectModel), "image")]
[JsonDerivedType(typeof(PartInstrumentsCanvasObjectModel), "part_instruments")]
[JsonDerivedType(typeof(PartNumbersCanvasObjectModel), "part_numbers")]
[JsonDerivedType(typeof(RectangleCanvasObjectModel), "rectangle")]
[JsonDerivedType(typeof(WorkDetailsCanvasObjectModel), "work_details")]
public class CanvasObjectModel
{
    public Guid Id { get; set; }

    /// <summary>
    /// Holds the value behind all six RelativeX properties, so setting any one of them changes what
    /// the others return. When JSON carries several of them, the one applied last decides the
    /// value.
    /// </summary>
    private Length _relativeX;
    /// <summary>
    /// In PDF points or DTP points.
    /// </summary>
    public double RelativeXPdfUnits
    {
        // A DTP point is 1/72 inch, so 72 reads back as 1 inch, or 25.4 mm.
        get => _relativeX.DtpPoints;
        set => _relativeX = Length.FromDtpPoints(value);
    }
    /// <summary>
    /// In inches.
    /// </summary>
    public double RelativeXInches
    {
        get => _relativeX.Inches;
        set => _relativeX = Length.FromInches(value);
    }
    /// <summary>
    /// In hundredths of inches.
    /// </summary>
    public double RelativeXHundrethInches
    {
        // Scaled by 100 over inches, so 1.5 inches reads as 150.
        get => _relativeX.Inches * 100d;
        set => _relativeX = Length.FromInches(value / 100d);
    }
    /// <summary>
    /// In centimeters.
    /// </summary>
    public double RelativeXCentimeters
    {
        get => _relativeX.Centimeters;
        set => _relativeX = Length.FromCentimeters(value);
    }
    /// <summary>
    /// In millimeters.
    /// </summary>
    public double RelativeXMillimeters
    {
        get => _relativeX.Millimeters;
        set => _relativeX = Length.FromMillimeters(value);
    }
    /// <summary>
    /// In device-independent pixels.
    /// </summary>
    public double RelativeXDeviceIndependentPixels
    {
        // Uses 96 pixels per inch. Setting 48 stores 0.5 inch, which reads back as 12.7 mm.
        get => _relativeX.Inches * 96d;
        set
        {
            var inches = value / 96d;
            _relativeX = Length.FromInches(inches);
        }
    }

    /// <summary>
    /// Same scheme as _relativeX for the vertical offset, with the same unit factors.
    /// </summary>
    private Length _relativeY;
    /// <summary>
    /// In PDF points, or DTP points.
    /// </summary>
    public double RelativeYPdfUnits
    {
        get => _relativeY.DtpPoints;
        set => _relativeY = Length.FromDtpPoints(value);
    }
    /// <summary>
    /// In inches.
    /// </summary>
    public double RelativeYInches
    {
        get => _relativeY.Inches;
        set => _relativeY = Length.FromInches(value);
    }
    /// <summary>
    /// In hundredths of inches.
    /// </summary>
    public double RelativeYHundrethInches
    {
        get => _relativeY.Inches * 100d;
        set => _relativeY = Length.FromInches(value / 100d);
    }
    /// <summary>
    /// In centimeters.
    /// </summary>
    public double RelativeYCentimeters
    {
        get => _relativeY.Centimeters;
        set => _relativeY = Length.FromCentimeters(value);
    }
    /// <summary>
    /// In millimeters.
    /// </summary>
    public double RelativeYMillimeters
    {
        get => _relativeY.Millimeters;
        set => _relativeY = Length.FromMillimeters(value);
    }
    /// <summary>
    /// In device-independent pixels.
    /// </summary>
    public double RelativeYDeviceIndependentPixels
    {
        get => _relativeY.Inches * 96d;
        set
        {
            var inches = value / 96d;
            _relativeY = Length.FromInches(inches);
        }
    }
    
    public PageLocation PositionAnchor { get; set; }
    /// <summary>
    /// New models apply to all pages and start with an empty page range and file name.
    /// </summary>
    public PagesToAddTo PagesToAddTo { get; set; } = PagesToAddTo.All;
    public string SpecifiedPageRange { get; set; } = "";
    /// <summary>
    /// Parsed again from SpecifiedPageRange on every read, so it always follows the current string
    /// and has no setter.
    /// </summary>
    public IEnumerable<int> SpecifiedPageIndices => PageRangeHelper.GetPageIndicesFromPageRangeString(SpecifiedPageRange);
    public string SpecifiedFullFileName { get; set; } = "";
    public FileScope FileScope { get; set; }
    public bool IsButtonDefault { get; set; }
    
    /// <summary>
    /// Starts true and is not set by FromEntity, so mapped models stay selectable.
    /// </summary>
    public bool IsSelectable { get; set; } = true;

    /// <summary>
    /// Type patterns never match null, so a null entity, like any entity type not listed, reaches
    /// the default branch and throws NotImplementedException.
    /// </summary>
    public static CanvasObjectModel FromEntity(CanvasObject canvasObject)
    {
        CanvasObjectModel model;
        switch (canvasObject)
        {
            // The text-like cases copy the same size and font fields. Each adds only what its own
            // type carries, such as Text here.
            case TextCanvasObject t:
                model = new TextCanvasObjectModel
                {
                    WidthMillimeters = t.WidthMm,
                    HeightMillimeters = t.HeightMm,
                    Font = t.Font,
                    FontSize = t.FontSize,
                    HexColor = t.FontHexColor,
                    IsBold = t.IsBold,
                    IsItalic = t.IsItalic,
                    TextAlignment = t.TextAlignment,
                    Text = t.Text,
                };
                break;
            // Adds the total style and fraction bar display type to the shared text formatting.
            case PartNumbersCanvasObject pn:
                model = new PartNumbersCanvasObjectModel
                {
                    WidthMillimeters = pn.WidthMm,
                    HeightMillimeters = pn.HeightMm,
                    Font = pn.Font,
                    FontSize = pn.FontSize,
                    HexColor = pn.FontHexColor,
                    IsBold = pn.IsBold,
                    IsItalic = pn.IsItalic,
                    TextAlignment = pn.TextAlignment,
                    TotalStyle = pn.TotalStyle,
                    FractionBarDisplayType = pn.FractionBarDisplayType,
                };
                break;
            case PartInstrumentsCanvasObject pi:
                model = new PartInstrumentsCanvasObjectModel
                {
                    WidthMillimeters = pi.WidthMm,
                    HeightMillimeters = pi.HeightMm,
                    Font = pi.Font,
                    FontSize = pi.FontSize,
                    HexColor = pi.FontHexColor,
                    IsBold = pi.IsBold,
                    IsItalic = pi.IsItalic,
                    TextAlignment = pi.TextAlignment,
                };
                break;
            // Adds the text template to the shared text formatting.
            case WorkDetailsCanvasObject wd:
                model = new WorkDetailsCanvasObjectModel
                {
                    WidthMillimeters = wd.WidthMm,
                    HeightMillimeters = wd.HeightMm,
                    Font = wd.Font,
                    FontSize = wd.FontSize,
                    HexColor = wd.FontHexColor,
                    IsBold = wd.IsBold,
                    IsItalic = wd.IsItalic,
                    TextAlignment = wd.TextAlignment,
                    TextTemplate = wd.TextTemplate,
                };
                break;
            // An image has no font settings. It carries its content bytes, content type and file
            // name along with its size.
            case ImageCanvasObject i:
                model = new ImageCanvasObjectModel
                {
                    ImageData = i.ImageData,
                    ImageContentType = i.ImageContentType,
                    ImageFileName = i.ImageFileName,
                    WidthMillimeters = i.WidthMm,
                    HeightMillimeters = i.HeightMm,
                };
                break;
            // A rectangle copies fill, stroke color and stroke width instead of font settings.
            case RectangleCanvasObject r:
                model = new RectangleCanvasObjectModel
                {
                    WidthMillimeters = r.WidthMm,
                    HeightMillimeters = r.HeightMm,
                    FillHexColor = r.FillHexColor,
                    StrokeHexColor = r.StrokeHexColor,
                    StrokeWidth = r.StrokeWidth,
                };
                break;
            default:
                throw new NotImplementedException();
        }
        // The shared fields are set once after the switch, so each case handles only its own
        // fields. Relative positions come from the millimeter columns and are stored as Length.
        model.Id = canvasObject.Id;
        model.PositionAnchor = canvasObject.PositionAnchor;
        model.PagesToAddTo = canvasObject.PagesToAddTo;
        model.FileScope = canvasObject.FileScope;
        model.IsButtonDefault = canvasObject.IsButtonDefault;
        model.RelativeXMillimeters = canvasObject.RelativeXMm;
        model.RelativeYMillimeters = canvasObject.RelativeYMm;
        return model;
    }
}
