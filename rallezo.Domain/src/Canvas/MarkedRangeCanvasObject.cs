/*
 * Abstract base for annotations marking a span between a start and an end, each given as a page
 * index with millimetre coordinates and its own label. Marker style, height, colour and line
 * width, and one set of label font settings, apply to both ends.
 */
namespace rallezo.Domain.Entities.Canvas;

public abstract class MarkedRangeCanvasObject : RectangularCanvasObject
{
    public CutMarkerStyle CutMarkerStyle { get; set; }

    public double MarkerHeightMm { get; set; }
    public string MarkerHexColor { get; set; } = "#FF000000"; //default to 0x FF 00 00 00
    public float MarkerLineWidth { get; set; }//default to 0.0f

    /// <summary>
    /// Start and end carry separate page indices, so one marked range can run across pages, for
    /// example from page 2 to page 3.
    /// </summary>
    public int StartPageIndex { get; set; }
    public double StartXMm { get; set; }
    public double StartYMm { get; set; }
    /// <summary>
    /// Labels default to empty text, so a new range shows no label until one is set.
    /// </summary>
    public string StartLabel { get; set; } = string.Empty;
    
    public int EndPageIndex { get; set; } // which page's row is this more towards
    public double EndXMm { get; set; }
    public double EndYMm { get; set; }
    public string EndLabel { get; set; } = string.Empty;
    
    public string LabelFont { get; set; } = "Arial";
    public string LabelHexColor { get; set; } = "#FF000000"; //default to 0x FF 00 00 00
    public double LabelFontSize { get; set; } = 10;
    public bool LabelIsBold { get; set; } = true;
    public bool LabelIsItalic { get; set; }

    /// <summary>
    /// Label offsets are nullable, so null records that no offset was set, apart from an offset of
    /// zero.
    /// </summary>
    public double? StartLabelDxMm { get; set; }
    public double? StartLabelDyMm { get; set; }
    public double? EndLabelDxMm { get; set; }
    public double? EndLabelDyMm { get; set; }
}
