using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace rallezo.Services.InstrumentationParsing.Model;

/// <summary>
/// The players allocated to one section, with an optional range of sub-numbers.
/// </summary>
public sealed record SectionAllocation(
	Guid SectionId,
	int PlayerCount,
	IReadOnlyList<PlayerSpec>? Players = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? SubNumberRange = null);
