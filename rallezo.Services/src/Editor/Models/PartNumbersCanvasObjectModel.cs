/*
 * Part-number text element adding a total style, a fraction-bar display type and a desk-number
 * flag to the shared text formatting.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.Editor.Models;

public class PartNumbersCanvasObjectModel : TextFormattingCanvasObjectModel
{
    public TotalStyle TotalStyle { get; set; }

    /// <summary>
    /// Mark this number as the desk number.
    /// </summary>
    public bool IsDeskNumber { get; set; }

    public FractionBarDisplayType FractionBarDisplayType { get; set; }
}
