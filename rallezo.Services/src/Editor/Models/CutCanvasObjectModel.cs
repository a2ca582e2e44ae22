/*
 * Cut model adding stroke, link, arrow, curve and background settings to the shared marked-range
 * fields, and packing them into the CutStyle used for drawing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;

namespace rallezo.Services.Editor.Models;

public class CutCanvasObjectModel : MarkedRangeCanvasObjectModel
{
    public float StrokeWidth { get; set; }
    public string StrokeHexColor { get; set; } = "#000000";
    public string FillHexColor { get; set; } = "#FFFFFF";

    public CutLinkStyle LinkStyle { get; set; }
    public int ArrowHeadsPerPage { get; set; }
    public double CornerMarginMillimeters { get; set; }
    public Dictionary<int, CutCurve> Curves { get; set; } = new();

    public string ArrowHexColor { get; set; } = "#FF000000";

    public bool HasBackground { get; set; }
    public Dictionary<int, List<LinePoint>> Backgrounds { get; set; } = new();

    /// <summary>
    /// Built anew on each read and not serialized. Marker height and corner margin are turned from
    /// millimetres into points through CutGeometry.ToPoints. Curves is passed as the live
    /// dictionary, while each background page's list is passed as an IReadOnlyList.
    /// </summary>
    [JsonIgnore]
    public override CutStyle Style => new(
        MarkerStyle,
        CutGeometry.ToPoints(MarkerHeightMillimeters),
        MarkerLineWidth,
        LinkStyle,
        StrokeWidth,
        ArrowHeadsPerPage,
        CutGeometry.ToPoints(CornerMarginMillimeters),
        Curves,
        HasBackground,
        Backgrounds.ToDictionary(page => page.Key, page => (IReadOnlyList<LinePoint>)page.Value));

    /// <summary>
    /// A connecting line is reported only when a link style other than NoLine is chosen and the
    /// stroke has positive width. A StrokeWidth of 0 gives false for any link style.
    /// </summary>
    [JsonIgnore]
    public override bool HasLineBetween => LinkStyle != CutLinkStyle.None && StrokeWidth > 0;
}
