/*
 * Text-formatted canvas object that also carries a total style, a desk number flag and a fraction
 * bar display type.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor.Models;

public class PartNumbersCanvasObjectModel : TextFormattingCanvasObjectModel
{
    public TotalStyle TotalStyle { get; set; }
    public bool IsDeskNumber { get; set; }
    public FractionBarDisplayType FractionBarDisplayType { get; set; }
}
