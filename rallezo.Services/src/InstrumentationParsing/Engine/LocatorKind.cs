namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// How a segment finds its text: by the position of its group, or by a keyword in the group.
/// </summary>
public enum LocatorKind
{
    Positional,
    Keyword
}
