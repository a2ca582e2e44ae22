using rallezo.Services.InstrumentationParsing.Engine;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// <see cref="CompoundPatternSegment"/>'s options: the compound patterns it can match, and
/// how each combination formats.
/// </summary>
/// <param name="Patterns">The patterns to try, in order; the first that matches wins.</param>
/// <param name="FormatRules">
/// How a combination of counts formats back. A rule applies when exactly its targets are non-zero;
/// the template's <c>{n0}</c> / <c>{n0?}</c> / … are the counts, with <c>?</c> meaning "omit if 1".
/// </param>
public sealed record CompoundPatternOptions(
	IReadOnlyList<CompoundPattern> Patterns,
	IReadOnlyList<CompoundFormatRule> FormatRules) : SegmentOptions;
