/*
 * Straight line shape that adds a start corner, line style and start and end arrow heads to the
 * shape settings.
 */
using rallezo.Domain;
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor.Models;

public class LineCanvasObjectModel : ShapeCanvasObjectModel
{
    public PageLocation StartCorner { get; set; }
    public LineStyle LineStyle { get; set; }
    public ArrowHead StartArrowHead { get; set; }
    public ArrowHead EndArrowHead { get; set; }
}
