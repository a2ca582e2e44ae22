/*
 * A shape whose outline is stored as optional JSON text.
 */
namespace rallezo.Domain.Entities.Canvas;

public class FreeformCanvasObject : ShapeCanvasObject
{
    public string? OutlineJson { get; set; }
}
