namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// How a segment's text is read and written; each kind is served by one <see cref="ISegmentKind"/>.
/// Stored by name in a scheme's segment rows.
/// </summary>
public enum SegmentKind
{
    CountVector,
    InstrumentList,
    CountedKeyword,
    CompoundPattern,
    StringsVector,
    Regex,
    DigitVector
}
