namespace rallezo.Domain.Entities;

/// <summary>
/// The special part a section plays in its ensemble. Stored as a number, and the Rallezo30
/// migration writes 1 for the score section and 2 for the soloist section; at most one section of
/// an ensemble holds each role other than None.
/// </summary>
public enum SectionRole
{
    None = 0,
    Score = 1,
    Soloist = 2,
    Extra = 3
}
