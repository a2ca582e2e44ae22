/*
 * A rectangle shape adding no fields beyond those it inherits.
 */
namespace rallezo.Domain.Entities.Canvas;

public class RectangleCanvasObject : ShapeCanvasObject
{
}
