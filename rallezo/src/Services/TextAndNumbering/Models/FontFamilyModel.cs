/*
 * Builds a font family description holding its name and whether the system font collection offers
 * a bold and an italic face for it. The factory looks the family up among the system typefaces.
 * Both flags stay false when there is no collection, the lookup finds nothing, or any exception is
 * thrown.
 */
using System.Linq;
using Avalonia.Media;

namespace rallezo.Services.TextAndNumbering.Models;

public class FontFamilyModel
{
    public string Name { get; set; }
    public bool HasBoldStyle { get; private set; }
    public bool HasItalicStyle { get; private set; }

    public static FontFamilyModel FromAvaloniaFontFamily(FontFamily family)
    {
        // A null family yields a null model rather than one with an empty name.
        if (family == null) return null;

        bool hasBold = false;
        bool hasItalic = false;

        try
        {
            var fontCollection = FontManager.Current?.SystemFonts;

            if (fontCollection == null)
            {
                // No collection, fallback to false
                return new FontFamilyModel
                {
                    Name = family.Name,
                    HasBoldStyle = false,
                    HasItalicStyle = false
                };
            }

            if (fontCollection.TryGetFamilyTypefaces(family, out var typefaces))
            {
                // Bold counts only upright faces of weight Bold or heavier, so a family whose only
                // bold face is italic reports false here.
                hasBold = typefaces.Any(tf => tf.Style == FontStyle.Normal && tf.Weight >= FontWeight.Bold);
                hasItalic = typefaces.Any(tf => tf.Style == FontStyle.Italic || tf.Style == FontStyle.Oblique);
            }
        }
        catch
        {
            // If anything fails, default to false
            hasBold = false;
            hasItalic = false;
        }

        return new FontFamilyModel
        {
            Name = family.Name,
            HasBoldStyle = hasBold,
            HasItalicStyle = hasItalic
        };
    }
}
