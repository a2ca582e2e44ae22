namespace rallezo.Services.InstrumentationParsing.Model;

/// <summary>
/// A word that marks a part beyond its number, such as a solo or repiano part. None marks none;
/// the values are stored as numbers.
/// </summary>
public enum PartDesignation
{
    None = 0,
    Solo,
    Repiano,
    Offstage,
    Score,
    /// <summary>An instrument's designation that defers to its player's.</summary>
    Auto,
    /// <summary>A designation that could not be read; it has no words.</summary>
    Unknown
}
