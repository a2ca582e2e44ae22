/*
 * A rectangle shape whose stroke and fill hex colours default to black and white.
 */
namespace rallezo.Domain.Entities.Canvas;

public class RectangleCanvasObject : RectangularCanvasObject
{
    public float StrokeWidth { get; set; }
    public string StrokeHexColor { get; set; } = "#000000";

    public string FillHexColor { get; set; } = "#FFFFFF";
}
