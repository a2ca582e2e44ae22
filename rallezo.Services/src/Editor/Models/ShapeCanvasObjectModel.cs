/*
 * Base for rectangular shapes, adding stroke colour, fill colour and a stroke width that defaults
 * to zero.
 */
namespace rallezo.Services.Editor.Models;

public abstract class ShapeCanvasObjectModel : RectangularCanvasObjectModel
{
    public string StrokeHexColor { get; set; } = "#000000";

    public string FillHexColor { get; set; } = "#FFFFFF";

    public float StrokeWidth { get; set; }
}
