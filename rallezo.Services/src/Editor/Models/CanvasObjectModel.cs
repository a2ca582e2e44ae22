/*
 * Builds editor-side models for canvas objects from stored entities and serializes them as one
 * polymorphic family under CanvasObjectModel. FromEntity picks the concrete model from the
 * entity's runtime type, copies that type's own fields, and then sets the position and placement
 * fields shared by every kind. Cut and excerpt objects also take their marked-range fields through
 * WithMarkedRange. Each relative position is held as a single UnitsNet Length, and the
 * unit-specific properties are views that read it and overwrite it.
 */
using System.Linq;
using System.Text.Json.Serialization;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Infrastructure.Conversion;
using rallezo.Infrastructure.Helpers;
using UnitsNet;

namespace rallezo.Services.Editor.Models;

/// <summary>
/// Each attribute gives a concrete model a type discriminator that System.Text.Json writes and
/// reads whenever the value is handled as CanvasObjectModel, as in
/// CanvasTemplateModel.CanvasObjects. Adding a new model class needs a line here and an arm in
/// FromEntity. Otherwise it cannot round-trip through the base type.
/// </summary>
[JsonDerivedType(typeof(TextCanvasObjectModel), "text")]
[JsonDerivedType(typeof(ImageCanvasObjectModel), "image")]
[JsonDerivedType(typeof(PartInstrumentsCanvasObjectModel), "part_instruments")]
[JsonDerivedType(typeof(PartNumbersCanvasObjectModel), "part_numbers")]
[JsonDerivedType(typeof(PageNumbersCanvasObjectModel), "page_numbers")]
[JsonDerivedType(typeof(RectangleCanvasObjectModel), "rectangle")]
[JsonDerivedType(typeof(OvalCanvasObjectModel), "oval")]
[JsonDerivedType(typeof(LineCanvasObjectModel), "line")]
[JsonDerivedType(typeof(FreeformCanvasObjectModel), "freeform")]
[JsonDerivedType(typeof(FreeformLineCanvasObjectModel), "freeform_line")]
[JsonDerivedType(typeof(CutCanvasObjectModel), "cut")]
[JsonDerivedType(typeof(ExcerptCanvasObjectModel), "excerpt")]
[JsonDerivedType(typeof(WorkDetailsCanvasObjectModel), "work_details")]
public class CanvasObjectModel
{
    /// <summary>
    /// Maps a stored canvas object to its model. Only the entity kinds matched below are supported.
    /// Any other runtime type throws NotSupportedException rather than returning a partial model.
    /// </summary>
    public static CanvasObjectModel FromEntity(CanvasObject canvasObject)
    {
        // Switch arms are tested from top to bottom, so a subtype must come before any type it
        // derives from to reach its own arm. Each arm sets only size and kind-specific fields.
        // Page-number sections, freeform outlines and freeform-line paths are parsed from the
        // entity's JSON strings here. Cut curves are copied into a fresh Dictionary, and each
        // background page's points become a new List, so editing the model does not touch the
        // deserialized source.
        CanvasObjectModel model = canvasObject switch
        {
            TextCanvasObject textCanvasObject => new TextCanvasObjectModel()
            {
                WidthMillimeters = textCanvasObject.WidthMm,
                HeightMillimeters = textCanvasObject.HeightMm,

                Font = textCanvasObject.Font,
                FontSize = textCanvasObject.FontSize,
                HexColor = textCanvasObject.FontHexColor,
                IsBold = textCanvasObject.IsBold,
                IsItalic = textCanvasObject.IsItalic,
                TextAlignment = textCanvasObject.TextAlignment,

                Text = textCanvasObject.Text,
            },
            PartNumbersCanvasObject partNumbersCanvasObject => new PartNumbersCanvasObjectModel()
            {
                WidthMillimeters = partNumbersCanvasObject.WidthMm,
                HeightMillimeters = partNumbersCanvasObject.HeightMm,

                Font = partNumbersCanvasObject.Font,
                FontSize = partNumbersCanvasObject.FontSize,
                HexColor = partNumbersCanvasObject.FontHexColor,
                IsBold = partNumbersCanvasObject.IsBold,
                IsItalic = partNumbersCanvasObject.IsItalic,
                TextAlignment = partNumbersCanvasObject.TextAlignment,

                TotalStyle = partNumbersCanvasObject.TotalStyle,
                IsDeskNumber = partNumbersCanvasObject.IsDeskNumber,
                FractionBarDisplayType = partNumbersCanvasObject.FractionBarDisplayType,
            },
            PageNumbersCanvasObject pageNumbersCanvasObject => new PageNumbersCanvasObjectModel()
            {
                WidthMillimeters = pageNumbersCanvasObject.WidthMm,
                HeightMillimeters = pageNumbersCanvasObject.HeightMm,

                Font = pageNumbersCanvasObject.Font,
                FontSize = pageNumbersCanvasObject.FontSize,
                HexColor = pageNumbersCanvasObject.FontHexColor,
                IsBold = pageNumbersCanvasObject.IsBold,
                IsItalic = pageNumbersCanvasObject.IsItalic,
                TextAlignment = pageNumbersCanvasObject.TextAlignment,

                Prefix = pageNumbersCanvasObject.Prefix,
                Suffix = pageNumbersCanvasObject.Suffix,
                SkipLastPage = pageNumbersCanvasObject.SkipLastPage,
                MirrorOnEvenPages = pageNumbersCanvasObject.MirrorOnEvenPages,
                UseFoldoutSubNumbering = pageNumbersCanvasObject.UseFoldoutSubNumbering,
                FoldoutSubNumberStyle = pageNumbersCanvasObject.FoldoutSubNumberStyle,
                FoldoutSubNumberSeparator = pageNumbersCanvasObject.FoldoutSubNumberSeparator,
                Sections = PageNumbersCanvasObjectModel.DeserializeSections(pageNumbersCanvasObject.NumberingSectionsJson),
            },
            PartInstrumentsCanvasObject partInstrumentsCanvasObject => new PartInstrumentsCanvasObjectModel()
            {
                WidthMillimeters = partInstrumentsCanvasObject.WidthMm,
                HeightMillimeters = partInstrumentsCanvasObject.HeightMm,

                Font = partInstrumentsCanvasObject.Font,
                FontSize = partInstrumentsCanvasObject.FontSize,
                HexColor = partInstrumentsCanvasObject.FontHexColor,
                IsBold = partInstrumentsCanvasObject.IsBold,
                IsItalic = partInstrumentsCanvasObject.IsItalic,
                TextAlignment = partInstrumentsCanvasObject.TextAlignment,
            },
            WorkDetailsCanvasObject workDetailsCanvasObject => new WorkDetailsCanvasObjectModel()
            {
                WidthMillimeters = workDetailsCanvasObject.WidthMm,
                HeightMillimeters = workDetailsCanvasObject.HeightMm,

                Font = workDetailsCanvasObject.Font,
                FontSize = workDetailsCanvasObject.FontSize,
                HexColor = workDetailsCanvasObject.FontHexColor,
                IsBold = workDetailsCanvasObject.IsBold,
                IsItalic = workDetailsCanvasObject.IsItalic,
                TextAlignment = workDetailsCanvasObject.TextAlignment,

                TextTemplate = workDetailsCanvasObject.TextTemplate,
            },
            ImageCanvasObject imageCanvasObject => new ImageCanvasObjectModel()
            {
                ImageData = imageCanvasObject.ImageData,
                ImageContentType = imageCanvasObject.ImageContentType,
                ImageFileName = imageCanvasObject.ImageFileName,

                WidthMillimeters = imageCanvasObject.WidthMm,
                HeightMillimeters = imageCanvasObject.HeightMm,
            },
            RectangleCanvasObject rectangleCanvasObject => new RectangleCanvasObjectModel()
            {
                WidthMillimeters = rectangleCanvasObject.WidthMm,
                HeightMillimeters = rectangleCanvasObject.HeightMm,

                FillHexColor = rectangleCanvasObject.FillHexColor,
                StrokeHexColor = rectangleCanvasObject.StrokeHexColor,
                StrokeWidth = rectangleCanvasObject.StrokeWidth,
            },
            OvalCanvasObject ovalCanvasObject => new OvalCanvasObjectModel()
            {
                WidthMillimeters = ovalCanvasObject.WidthMm,
                HeightMillimeters = ovalCanvasObject.HeightMm,

                FillHexColor = ovalCanvasObject.FillHexColor,
                StrokeHexColor = ovalCanvasObject.StrokeHexColor,
                StrokeWidth = ovalCanvasObject.StrokeWidth,
                IsCircle = ovalCanvasObject.IsCircle
            },
            LineCanvasObject lineCanvasObject => new LineCanvasObjectModel()
            {
                WidthMillimeters = lineCanvasObject.WidthMm,
                HeightMillimeters = lineCanvasObject.HeightMm,

                FillHexColor = lineCanvasObject.FillHexColor,
                StrokeHexColor = lineCanvasObject.StrokeHexColor,
                StrokeWidth = lineCanvasObject.StrokeWidth,

                StartCorner = lineCanvasObject.StartCorner,
                LineStyle = lineCanvasObject.LineStyle,
                StartArrowHead = lineCanvasObject.StartArrowHead,
                EndArrowHead = lineCanvasObject.EndArrowHead,
            },
            FreeformCanvasObject freeformCanvasObject => new FreeformCanvasObjectModel()
            {
                WidthMillimeters = freeformCanvasObject.WidthMm,
                HeightMillimeters = freeformCanvasObject.HeightMm,
                FillHexColor = freeformCanvasObject.FillHexColor,
                StrokeHexColor = freeformCanvasObject.StrokeHexColor,
                StrokeWidth = freeformCanvasObject.StrokeWidth,
                Outline = FreeformGeometry.Deserialize(freeformCanvasObject.OutlineJson),
            },
            FreeformLineCanvasObject freeformLineCanvasObject => new FreeformLineCanvasObjectModel()
            {
                WidthMillimeters = freeformLineCanvasObject.WidthMm,
                HeightMillimeters = freeformLineCanvasObject.HeightMm,
                FillHexColor = freeformLineCanvasObject.FillHexColor,
                StrokeHexColor = freeformLineCanvasObject.StrokeHexColor,
                StrokeWidth = freeformLineCanvasObject.StrokeWidth,
                LineStyle = freeformLineCanvasObject.LineStyle,
                StartArrowHead = freeformLineCanvasObject.StartArrowHead,
                EndArrowHead = freeformLineCanvasObject.EndArrowHead,
                Path = FreeformLineGeometry.Deserialize(freeformLineCanvasObject.PathJson),
            },
            CutCanvasObject cut => WithMarkedRange(new CutCanvasObjectModel
            {
                FillHexColor = cut.FillHexColor,
                StrokeHexColor = cut.StrokeHexColor,
                StrokeWidth = cut.StrokeWidth,
                LinkStyle = cut.CutLinkStyle,
                ArrowHeadsPerPage = cut.ArrowHeadsPerPage,
                CornerMarginMillimeters = cut.CornerMarginMm,
                Curves = new System.Collections.Generic.Dictionary<int, CutCurve>(CutGeometry.DeserializeCurves(cut.CurvesJson)),
                ArrowHexColor = cut.ArrowHexColor,
                HasBackground = cut.HasBackground,
                Backgrounds = CutGeometry.DeserializeBackgrounds(cut.BackgroundsJson)
                    .ToDictionary(page => page.Key, page => page.Value.ToList()),
            }, cut),
            ExcerptCanvasObject excerpt => WithMarkedRange(new ExcerptCanvasObjectModel(), excerpt),
            _ => throw new System.NotSupportedException()
        };

        // These fields are common to every kind, so they are set once after the switch and not
        // repeated in each arm. SpecifiedPageRange, SpecifiedFullFileName and IsSelectable are not
        // copied and keep their defaults.
        model.Id = canvasObject.Id;
        model.PositionAnchor = canvasObject.PositionAnchor;
        model.PagesToAddTo = canvasObject.PagesToAddTo;
        model.FileScope = canvasObject.FileScope;
        model.IsButtonDefault = canvasObject.IsButtonDefault;
        model.RelativeXMillimeters = canvasObject.RelativeXMm;
        model.RelativeYMillimeters = canvasObject.RelativeYMm;

        return model;
    }

    /// <summary>
    /// Copies the marker, range end-point and label fields that cut and excerpt objects share,
    /// renaming entity fields such as CutMarkerStyle and the Mm suffixes. The method is generic and
    /// returns the same model, so a switch arm gets back the concrete type it built.
    /// </summary>
    private static TModel WithMarkedRange<TModel>(TModel model, MarkedRangeCanvasObject range)
        where TModel : MarkedRangeCanvasObjectModel
    {
        model.WidthMillimeters = range.WidthMm;
        model.HeightMillimeters = range.HeightMm;
        model.MarkerStyle = range.CutMarkerStyle;
        model.MarkerHeightMillimeters = range.MarkerHeightMm;
        model.MarkerLineWidth = range.MarkerLineWidth;
        model.StartPageIndex = range.StartPageIndex;
        model.StartXMillimeters = range.StartXMm;
        model.StartYMillimeters = range.StartYMm;
        model.EndPageIndex = range.EndPageIndex;
        model.EndXMillimeters = range.EndXMm;
        model.EndYMillimeters = range.EndYMm;
        model.StartLabel = range.StartLabel;
        model.EndLabel = range.EndLabel;
        model.LabelFont = range.LabelFont;
        model.LabelFontSize = range.LabelFontSize;
        model.LabelIsBold = range.LabelIsBold;
        model.LabelIsItalic = range.LabelIsItalic;
        model.StartLabelDxMillimeters = range.StartLabelDxMm;
        model.StartLabelDyMillimeters = range.StartLabelDyMm;
        model.EndLabelDxMillimeters = range.EndLabelDxMm;
        model.EndLabelDyMillimeters = range.EndLabelDyMm;
        model.MarkerHexColor = range.MarkerHexColor;
        model.LabelHexColor = range.LabelHexColor;

        return model;
    }

    public System.Guid Id { get; set; }

    /// <summary>
    /// This one Length is the only stored horizontal offset. The five RelativeX properties are unit
    /// views onto it, so whichever setter runs last decides the value for all of them. Only
    /// RelativeXMillimeters is serialized, which makes millimetres the unit carried in JSON.
    /// </summary>
    private Length _relativeX;
    [JsonIgnore]
    public double RelativeXPdfUnits
    {
        // Every getter converts and then rounds through LengthPrecision.Round, so reading back a
        // value set in another unit can differ slightly from the exact conversion. For example,
        // setting 25.4 mm reads as 1 inch, 72 DTP points, 100 in RelativeXHundrethInches and 2.54
        // cm.
        get => LengthPrecision.Round(_relativeX.DtpPoints);
        set => _relativeX = Length.FromDtpPoints(value);
    }
    [JsonIgnore]
    public double RelativeXInches
    {
        get => LengthPrecision.Round(_relativeX.Inches);
        set => _relativeX = Length.FromInches(value);
    }
    [JsonIgnore]
    public double RelativeXHundrethInches
    {
        // Hundredths are derived from inches: 0.5 inch reads as 50, and setting 50 stores 50 / 100
        // = 0.5 inch.
        get => LengthPrecision.Round(_relativeX.Inches * 100);
        set => _relativeX = Length.FromInches(value / 100);
    }
    [JsonIgnore]
    public double RelativeXCentimeters
    {
        get => LengthPrecision.Round(_relativeX.Centimeters);
        set => _relativeX = Length.FromCentimeters(value);
    }
    /// <summary>
    /// Not marked JsonIgnore, so this is the property that carries the horizontal offset through
    /// JSON. FromEntity fills it from RelativeXMm.
    /// </summary>
    public double RelativeXMillimeters
    {
        get => LengthPrecision.Round(_relativeX.Millimeters);
        set => _relativeX = Length.FromMillimeters(value);
    }

    /// <summary>
    /// Vertical counterpart of _relativeX, with the same single-value, last-setter-wins behaviour
    /// and millimetres as the serialized unit.
    /// </summary>
    private Length _relativeY;
    [JsonIgnore]
    public double RelativeYPdfUnits
    {
        get => LengthPrecision.Round(_relativeY.DtpPoints);
        set => _relativeY = Length.FromDtpPoints(value);
    }
    [JsonIgnore]
    public double RelativeYInches
    {
        get => LengthPrecision.Round(_relativeY.Inches);
        set => _relativeY = Length.FromInches(value);
    }
    [JsonIgnore]
    public double RelativeYHundrethInches
    {
        get => LengthPrecision.Round(_relativeY.Inches * 100);
        set => _relativeY = Length.FromInches(value / 100);
    }
    [JsonIgnore]
    public double RelativeYCentimeters
    {
        get => LengthPrecision.Round(_relativeY.Centimeters);
        set => _relativeY = Length.FromCentimeters(value);

    }
    /// <summary>
    /// The only vertical position property written to and read from JSON.
    /// </summary>
    public double RelativeYMillimeters
    {
        get => LengthPrecision.Round(_relativeY.Millimeters);
        set => _relativeY = Length.FromMillimeters(value);
    }

    public PageLocation PositionAnchor { get; set; }

    /// <summary>
    /// Recomputed from SpecifiedPageRange through PageRangeHelper on every read, with 0 and false
    /// as fixed arguments. It has no setter, so it cannot be assigned and changes only when
    /// SpecifiedPageRange does.
    /// </summary>
    public System.Collections.Generic.IEnumerable<int> SpecifiedPageIndices => PageRangeHelper.GetPageIndicesFromPageRangeString(SpecifiedPageRange, 0, false);

    public FileScope FileScope { get; set; }

    public bool IsButtonDefault { get; set; } = false;

    /// <summary>
    /// Defaults to AllPages, which FromEntity overwrites with the entity's value.
    /// SpecifiedPageRange and SpecifiedFullFileName start as empty strings and are not set from the
    /// entity.
    /// </summary>
    public PagesToAddTo PagesToAddTo { get; set; } = PagesToAddTo.AllPages;
    public string SpecifiedPageRange { get; set; } = "";
    public string SpecifiedFullFileName { get; set; } = "";

    /// <summary>
    /// FromEntity never assigns this, so every model it builds is selectable unless a caller
    /// changes it later.
    /// </summary>
    public bool IsSelectable { get; set; } = true;
}
