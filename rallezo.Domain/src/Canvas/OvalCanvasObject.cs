/*
 * An oval shape with a flag marking it as a circle.
 */
namespace rallezo.Domain.Entities.Canvas;

public class OvalCanvasObject : ShapeCanvasObject
{
    public bool IsCircle { get; set; }
}
