namespace rallezo.Domain.Entities;

/// <summary>
/// How long the pointer rests on a thumbnail before its preview opens.
/// </summary>
public enum PreviewDelay
{
    Quick,
    Normal,
    Patient
}
