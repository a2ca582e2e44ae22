namespace rallezo.Domain.Entities;

/// <summary>How the letters of a generated file name are written.</summary>
public enum FileNameStyle
{
    FileNameAsEntered,
    Lowercase,
    Humpcase,
    Snakecase,
    Hypencase
}
