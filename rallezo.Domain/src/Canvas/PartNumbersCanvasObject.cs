/*
 * Part-number text with a total style, a desk-number flag and a fraction bar display type.
 */
namespace rallezo.Domain.Entities.Canvas;

public class PartNumbersCanvasObject : TextFormattingCanvasObject
{
    public TotalStyle TotalStyle { get; set; }
    public bool IsDeskNumber { get; set; }
    public FractionBarDisplayType FractionBarDisplayType { get; set; }
}
