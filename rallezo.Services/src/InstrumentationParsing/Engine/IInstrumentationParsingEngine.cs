using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// Turns instrumentation text into section allocations under a parsing scheme, and back.
/// </summary>
public interface IInstrumentationParsingEngine
{
    Instrumentation Parse(string text, InstrumentationParsingContext context);

    /// <summary>The reading of the text group by group.</summary>
    IReadOnlyList<ReadGroup> Explain(string text, InstrumentationParsingContext context);

    string Format(Instrumentation instrumentation, InstrumentationParsingContext context);
}
