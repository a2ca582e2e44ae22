namespace rallezo.Services.InstrumentationParsing.Doubling;

/// <summary>
/// The doubling notations <see cref="DoublingStyles"/> can build.
/// </summary>
public enum DoublingStyleKind
{
    DanielsSlash,
    RomanAssignment,
    PlainList
}
