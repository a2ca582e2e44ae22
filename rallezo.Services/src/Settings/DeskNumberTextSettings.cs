/*
 * Keys for the desk number text style: font, size, bold, italic and color. They share member names
 * with DefaultTextSettings, but not values.
 */
namespace rallezo.Services.Settings;
public static class DeskNumberTextSettings
{
    public const string Font        = "DeskNumberTextSettings.Font";
    public const string FontSize    = "DeskNumberTextSettings.FontSize";
    public const string IsBold      = "DeskNumberTextSettings.IsBold";
    public const string IsItalic    = "DeskNumberTextSettings.IsItalic";
    public const string FontColor   = "DeskNumberTextSettings.FontColor";
}
