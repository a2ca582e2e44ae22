using rallezo.Domain.Entities;

namespace rallezo.Services.Editor.Models;

/// <summary>
/// Shared formatting for text objects; Font is required, so every instance must be given one when
/// it is created.
/// </summary>
public class TextFormattingCanvasObjectModel : RectangularCanvasObjectModel
{
    public required string Font { get; set; }

    /// <summary>
    /// Font size in points
    /// </summary>
    public double FontSize { get; set; } = 12;

    /// <summary>
    /// Hex color code (e.g #FF000000 is Opaque Black)
    /// </summary>
    public string HexColor { get; set; } = "#FF000000";

    public bool IsBold { get; set; } = false;

    public bool IsItalic { get; set; } = false;

    public TextAlignment TextAlignment { get; set; } = TextAlignment.Left;
}
