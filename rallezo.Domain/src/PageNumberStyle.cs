namespace rallezo.Domain.Entities;

/// <summary>How a page number or foldout subnumber is written.</summary>
public enum PageNumberStyle
{
    PageNumberLowerAlpha,
    Decimal,
    Decimal02,
    LowerRoman,
    UpperRoman,
    UpperAlpha
}
