/*
 * Abstract base adding a width and height in millimetres to a canvas object.
 */
namespace rallezo.Domain.Entities.Canvas;

public abstract class RectangularCanvasObject : CanvasObject
{
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
}
