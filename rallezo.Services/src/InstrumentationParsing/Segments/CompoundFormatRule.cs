/*
 * Record pairing a list of target integers with a template string.
 */
namespace rallezo.Services.InstrumentationParsing.Segments;

public sealed record CompoundFormatRule(IReadOnlyList<int> NonZeroTargets, string Template);
