/*
 * Turns an Avalonia glyph typeface into a comparable value holding the family, numeric weight,
 * italic flag and simulated bold or oblique.
 */
using Avalonia.Media;

namespace rallezo.Services.Pdf.Models;

public record struct GlyphFont(string Family, int Weight, bool IsItalic, bool SimulatedBold = false, bool SimulatedOblique = false)
{
    public static GlyphFont Of(GlyphTypeface glyphTypeface)
    {
        var platformTypeface = glyphTypeface.PlatformTypeface;
        // Any style other than Normal, oblique included, sets IsItalic.
        return new GlyphFont(platformTypeface.FamilyName, (int)platformTypeface.Weight, platformTypeface.Style is not FontStyle.Normal, glyphTypeface.FontSimulations.HasFlag(FontSimulations.Bold), glyphTypeface.FontSimulations.HasFlag(FontSimulations.Oblique));
    }
}
