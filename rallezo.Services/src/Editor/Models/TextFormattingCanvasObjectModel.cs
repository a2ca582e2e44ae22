/*
 * Shared text styling for text-bearing elements: a required font, a size kept within
 * FontSizes.Clamp, weight, slant, colour and alignment.
 */
using rallezo.Domain.Entities;
using rallezo.Services.TextAndNumbering;

namespace rallezo.Services.Editor.Models;

public class TextFormattingCanvasObjectModel : RectangularCanvasObjectModel
{
    public required string Font { get; set; }

    /// <summary>
    /// Starts at 12 without clamping; only assignments pass through FontSizes.Clamp.
    /// </summary>
    private double _fontSize = 12d;

    public double FontSize
    {
        get => _fontSize;
        set => _fontSize = FontSizes.Clamp(value);
    }

    public bool IsBold { get; set; }

    public bool IsItalic { get; set; }

    public string HexColor { get; set; } = "#FF000000";

    public TextAlignment TextAlignment { get; set; }
}
