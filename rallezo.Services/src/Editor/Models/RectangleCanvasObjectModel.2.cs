/*
 * Rectangle with stroke width and stroke color, black by default, and fill color, white by
 * default.
 */
namespace rallezo.Services.Editor.Models;

public class RectangleCanvasObjectModel : RectangularCanvasObjectModel
{
    public float StrokeWidth { get; set; }
    public string StrokeHexColor { get; set; } = "#000000";
    public string FillHexColor { get; set; } = "#FFFFFF";
}
