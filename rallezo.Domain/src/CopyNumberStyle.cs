namespace rallezo.Domain.Entities;

/// <summary>Whether copies are numbered by desk or by part.</summary>
public enum CopyNumberStyle
{
    CopyNumberDesk,
    CopyNumberPart
}
