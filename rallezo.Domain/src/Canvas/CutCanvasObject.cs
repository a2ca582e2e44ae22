/*
 * A marked-range annotation drawn as a cut, adding stroke, fill, arrow and background styling,
 * with curves and backgrounds kept as JSON text.
 */
namespace rallezo.Domain.Entities.Canvas;

public class CutCanvasObject : MarkedRangeCanvasObject
{
    public string StrokeHexColor { get; set; } = "#000000";
    public string FillHexColor { get; set; } = "#FFFFFF";
    public float StrokeWidth { get; set; }
    public CutLinkStyle CutLinkStyle { get; set; }
    public int ArrowHeadsPerPage { get; set; }
    public string CurvesJson { get; set; } = string.Empty;
    /// <summary>
    /// Eight hex digits here, while stroke and fill defaults use six.
    /// </summary>
    public string ArrowHexColor { get; set; } = "#FF000000";
    public double CornerMarginMm { get; set; }
    public bool HasBackground { get; set; }
    public string BackgroundsJson { get; set; } = string.Empty;

}
