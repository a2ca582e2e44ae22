/*
 * Gives part-designation patterns a formatter that fetches the resource for a key, or uses the key
 * itself, and formats it in that culture, returning it unformatted if formatting throws.
 */
using rallezo.Services.InstrumentationParsing.Model;
using System.Globalization;

namespace rallezo.Lang;

public sealed class PartDesignationPatternSource : IPartDesignationPatternSource {
    public PartDesignationPatterns For(CultureInfo culture) => new((key, args) => {
        var pattern = Resources.ResourceManager.GetString(key, culture) ?? key;

        try {
            return String.Format(culture, pattern, args);
        } catch (FormatException) {
            return pattern;
        }
    });
}
