/*
 * A straight-line shape with a start corner, line style and arrow heads at each end.
 */
namespace rallezo.Domain.Entities.Canvas;

public class LineCanvasObject : ShapeCanvasObject
{
    public PageLocation StartCorner { get; set; }
    public LineStyle LineStyle { get; set; }
    public ArrowHead StartArrowHead { get; set; }
    public ArrowHead EndArrowHead { get; set; }
}
