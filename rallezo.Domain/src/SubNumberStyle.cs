namespace rallezo.Domain.Entities;

/// <summary>How a subnumber is written after its number.</summary>
public enum SubNumberStyle
{
    SubNumberLetters,
    Numeral,
    UppercaseLetter,
    RomanNumeral,
    UppercaseRomanNumeral
}
