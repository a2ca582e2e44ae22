using rallezo.Services.InstrumentationParsing.Engine;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// <see cref="DigitVectorSegment"/>'s options: how the digit string splits back into groups and
/// which target sits where.
/// </summary>
public sealed record DigitVectorOptions(IReadOnlyList<IReadOnlyList<DigitSlot>> Groups, IReadOnlyList<DigitSlot>? Extras = null) : SegmentOptions;

/// <summary>One digit slot: which target receives the digit, and the instrument it counts.</summary>
public sealed record DigitSlot(Guid SectionId, Guid? InstrumentId = null);
