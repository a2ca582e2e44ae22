using rallezo.Services.InstrumentationParsing.Engine;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <param name="FormatKeyword">The keyword written when formatting (<c>cym</c>, <c>tri</c>).</param>
public sealed record CountedKeywordOptions(
	string FormatKeyword) : SegmentOptions;
