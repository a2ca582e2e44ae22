namespace rallezo.Controls;

/// <summary>
/// Where PathSelectControl shows its placeholder text.
/// </summary>
public enum PathPlaceholderAlignment
{
    Left,
    Center,
    Right
}
