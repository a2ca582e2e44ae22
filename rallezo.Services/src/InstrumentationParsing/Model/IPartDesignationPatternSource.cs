using System.Globalization;

namespace rallezo.Services.InstrumentationParsing.Model;

/// <summary>
/// Gives the language's patterns for writing part designations.
/// </summary>
public interface IPartDesignationPatternSource
{
    PartDesignationPatterns For(CultureInfo culture);
}
