/*
 * Keys for the default text style: font, size, bold, italic and color, prefixed so they differ
 * from DeskNumberTextSettings.
 */
namespace rallezo.Services.Settings;
public static class DefaultTextSettings
{
    public const string Font = "DefaultTextSettings.Font";
    public const string FontSize = "DefaultTextSettings.FontSize";
    public const string IsBold = "DefaultTextSettings.IsBold";
    public const string IsItalic = "DefaultTextSettings.IsItalic";
    public const string FontColor = "DefaultTextSettings.FontColor";
}
