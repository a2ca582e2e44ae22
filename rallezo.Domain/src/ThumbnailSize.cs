namespace rallezo.Domain.Entities;

/// <summary>
/// How large page thumbnails and the page preview are shown.
/// </summary>
public enum ThumbnailSize
{
    Small,
    Medium,
    Large,
    ExtraLarge
}
