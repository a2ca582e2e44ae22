namespace rallezo.Services.InstrumentationParsing.Shorthand;

/// <summary>
/// One candidate concrete section for a catalogue slot.
/// </summary>
/// <param name="SectionId">The concrete section.</param>
/// <param name="IsGuess">True when the match is a guess.</param>
public sealed record ShorthandMatch(Guid SectionId, bool IsGuess);
