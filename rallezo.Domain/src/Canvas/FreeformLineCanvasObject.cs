/*
 * A shape drawn along a free path stored as JSON text, with line style and arrow heads at each
 * end.
 */
namespace rallezo.Domain.Entities.Canvas;

public class FreeformLineCanvasObject : ShapeCanvasObject
{
    public LineStyle LineStyle { get; set; }
    public ArrowHead StartArrowHead { get; set; }
    public ArrowHead EndArrowHead { get; set; }
    public string? PathJson { get; set; }
}
