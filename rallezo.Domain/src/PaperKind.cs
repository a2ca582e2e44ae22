namespace rallezo.Domain.Entities;

/// <summary>
/// Standard paper sizes, numbered as the printing system's raw paper kinds (the Windows printing
/// code hands the value on as a raw kind).
/// </summary>
public enum PaperKind
{
    Custom = 0,
    A3 = 8,
    A4 = 9,
    A5 = 11,
    B4 = 12,
    B5 = 13,
    Standard10x14 = 16,
    Standard11x17 = 17
}
