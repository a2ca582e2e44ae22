namespace rallezo.Services.Pdf.Models
{
    /// <summary>
    /// A single character within its parent <see cref="Line"/>.
    /// </summary>
    /// <param name="Glyph">The string glyph for the given character.</param>
    /// <param name="Advance">space from start to end of the glyph</param>
    public record struct Character(string Glyph, double Advance);
}
