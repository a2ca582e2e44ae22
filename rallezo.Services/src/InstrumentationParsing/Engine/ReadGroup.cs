using System.Collections.Generic;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>A piece of read text, the segment it was read against, and the allocations it produced.</summary>
public sealed record ReadGroup(
	string Text,
	ParsingSegmentDefinition Segment,
	IReadOnlyList<SectionAllocation> Allocations);
