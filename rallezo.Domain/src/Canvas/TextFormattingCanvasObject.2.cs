/*
 * An abstract base for rectangular objects that carry text, with font defaults of Arial, size 12
 * and black hex colour.
 */
using rallezo.Domain.Entities;
using System.ComponentModel.DataAnnotations;

namespace rallezo.Domain.Entities.Canvas;

public abstract class TextFormattingCanvasObject : RectangularCanvasObject
{
    public string Font { get; set; } = "Arial";
    public double FontSize { get; set; } = 12;
    public string FontHexColor { get; set; } = "#000000";
    /// <summary>
    /// Bold and italic are separate flags; FontStyleExtensions.FromBooleans can combine such a pair
    /// into one FontStyle.
    /// </summary>
    public bool IsBold { get; set; }
    public bool IsItalic { get; set; }
    public TextAlignment TextAlignment { get; set; }
}
