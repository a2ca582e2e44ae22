using System;
using System.Collections.Generic;
using rallezo.Services.InstrumentationParsing.Engine;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// Options for a strings vector: a keyword followed by one count per section.
/// </summary>
public sealed record StringsVectorOptions(
    string Keyword,
    string NoneText,
    IReadOnlyList<int> DefaultCounts,
    IReadOnlyList<string> NamedTokens,
    IReadOnlyList<Guid>? LongTargets = null) : SegmentOptions;
