/*
 * Abstract base for drawn shapes, adding stroke and fill colours as hex strings and a stroke width
 * that starts at zero.
 */
namespace rallezo.Domain.Entities.Canvas;

public abstract class ShapeCanvasObject : RectangularCanvasObject
{
    public string StrokeHexColor { get; set; } = "#000000"; // default to black
    public string FillHexColor { get; set; } = "#FFFFFF"; //default to white
    public float StrokeWidth { get; set; }
}
