/*
 * Base model for a marked range that runs from a start position to an end position, each on its
 * own page index, with marker styling and start and end labels. Positions and label offsets are
 * stored in millimetres, and those are what gets serialised. JsonIgnore views expose the same
 * values as LinePoint values, converted through CutGeometry. Style and HasLineBetween are virtual,
 * so derived ranges can change the marker style and whether a line joins the ends.
 */
using System.Text.Json.Serialization;
using rallezo.Domain.Entities;
using rallezo.Services.TextAndNumbering;

namespace rallezo.Services.Editor.Models;

public abstract class MarkedRangeCanvasObjectModel : RectangularCanvasObjectModel
{
    #region Marks

    public CutMarkerStyle MarkerStyle { get; set; }

    public double MarkerHeightMillimeters { get; set; }

    public float MarkerLineWidth { get; set; }

    public string MarkerHexColor { get; set; } = "#FF000000";

    #endregion

    #region Range

    public int StartPageIndex { get; set; }

    public double StartXMillimeters { get; set; }

    public double StartYMillimeters { get; set; }

    public int EndPageIndex { get; set; }

    public double EndXMillimeters { get; set; }

    public double EndYMillimeters { get; set; }

    #endregion

    #region Labels

    public string StartLabel { get; set; } = string.Empty;

    public string EndLabel { get; set; } = string.Empty;

    public string LabelFont { get; set; } = "Arial";

    /// <summary>
    /// The field starts at 10 without passing through FontSizes.Clamp; every later assignment
    /// through LabelFontSize is clamped.
    /// </summary>
    private double _labelFontSize = 10d;

    public double LabelFontSize
    {
        get => _labelFontSize;
        set => _labelFontSize = FontSizes.Clamp(value);
    }

    public bool LabelIsBold { get; set; } = true;

    public bool LabelIsItalic { get; set; }

    public string LabelHexColor { get; set; } = "#FF000000";

    #endregion

    #region Start/End label offsets from marker centers

    /// <summary>
    /// Each offset is stored as two nullable millimetre values so that it serialises; a pair with
    /// either half missing reads back as no offset.
    /// </summary>
    public double? StartLabelDxMillimeters { get; set; }
    public double? StartLabelDyMillimeters { get; set; }
    public double? EndLabelDxMillimeters { get; set; }
    public double? EndLabelDyMillimeters { get; set; }

    [JsonIgnore]
    public LinePoint? StartLabelOffset
    {
        get => Offset(StartLabelDxMillimeters, StartLabelDyMillimeters);
        set => (StartLabelDxMillimeters, StartLabelDyMillimeters) = Millimeters(value);
    }

    [JsonIgnore]
    public LinePoint? EndLabelOffset
    {
        get => Offset(EndLabelDxMillimeters, EndLabelDyMillimeters);
        set => (EndLabelDxMillimeters, EndLabelDyMillimeters) = Millimeters(value);
    }

    /// <summary>
    /// Yields an offset only when both halves are set, converting each with CutGeometry.ToPoints;
    /// dx 5 with dy null gives null.
    /// </summary>
    private static LinePoint? Offset(double? dx, double? dy) =>
        dx is { } x && dy is { } y ? new LinePoint(CutGeometry.ToPoints(x), CutGeometry.ToPoints(y)) : null;

    /// <summary>
    /// Reverse of Offset: a null offset clears both stored halves, so setting StartLabelOffset to
    /// null removes the start label offset entirely.
    /// </summary>
    private static (double? dx, double? dy) Millimeters(LinePoint? offset) =>
        offset is { } value ? (CutGeometry.ToMillimeters(value.X), CutGeometry.ToMillimeters(value.Y)) : (null, null);

    #endregion

    #region Axis model

    /// <summary>
    /// Only the millimetre fields are kept, so a value written here is read back after two
    /// CutGeometry conversions.
    /// </summary>
    [JsonIgnore]
    public LinePoint StartPoint
    {
        get => new(CutGeometry.ToPoints(StartXMillimeters), CutGeometry.ToPoints(StartYMillimeters));
        set
        {
            var (x, y) = (CutGeometry.ToMillimeters(value.X), CutGeometry.ToMillimeters(value.Y));
            (StartXMillimeters, StartYMillimeters) = (x, y);
        }
    }

    [JsonIgnore]
    public LinePoint EndPoint
    {
        get => new(CutGeometry.ToPoints(EndXMillimeters), CutGeometry.ToPoints(EndYMillimeters));
        set
        {
            var (x, y) = (CutGeometry.ToMillimeters(value.X), CutGeometry.ToMillimeters(value.Y));
            (EndXMillimeters, EndYMillimeters) = (x, y);
        }
    }

    /// <summary>
    /// Built fresh on each read from the marker fields, with the marker height converted by
    /// CutGeometry.ToPoints and linking set to CutLinkStyle.None.
    /// </summary>
    [JsonIgnore]
    public virtual CutStyle Style =>
        new(MarkerStyle, CutGeometry.ToPoints(MarkerHeightMillimeters), MarkerLineWidth,
            CutLinkStyle.None, 0d, 0, 0d, null, false, null);

    [JsonIgnore]
    public virtual bool HasLineBetween => false;

    #endregion
}
