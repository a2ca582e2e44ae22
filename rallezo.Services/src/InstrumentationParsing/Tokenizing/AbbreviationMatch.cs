/*
 * Holds one abbreviation found in text, with its span and bracket depth.
 */
namespace rallezo.Services.InstrumentationParsing.Tokenizing;

public sealed record AbbreviationMatch(int Index, int Length, KnownAbbreviation Abbreviation, int BracketDepth)
{
    public int End => Index + Length;
}
