namespace rallezo.Services.Pdf.Models
{
    /// <summary>
    /// A line of text with its individual characters mapped by index.
    /// </summary>
    public record struct Line(string Text, double Height, double Start, List<Character> Glyphs);
}
