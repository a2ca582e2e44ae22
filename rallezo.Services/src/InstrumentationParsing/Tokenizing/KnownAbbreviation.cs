namespace rallezo.Services.InstrumentationParsing.Tokenizing;

/// <summary>
/// An abbreviated instrument name known to the tokenizer: an entry from the abbreviation
/// dictionary (instrument or category wildcard), or a shorthand symbol that belongs to no
/// dictionary (<see cref="InstrumentId"/> and <see cref="SectionId"/> both null).
/// </summary>
public sealed record KnownAbbreviation(string Text, Guid? InstrumentId = null, Guid? SectionId = null);
