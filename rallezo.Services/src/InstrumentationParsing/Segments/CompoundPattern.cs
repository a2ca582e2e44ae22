/*
 * Record holding one pattern string.
 */
namespace rallezo.Services.InstrumentationParsing.Segments;

public sealed record CompoundPattern(string Pattern);
