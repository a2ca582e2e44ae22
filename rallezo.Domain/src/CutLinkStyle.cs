namespace rallezo.Domain.Entities;

/// <summary>How the two ends of a cut are linked across its pages.</summary>
public enum CutLinkStyle
{
    None,
    Straight,
    Wavy
}
