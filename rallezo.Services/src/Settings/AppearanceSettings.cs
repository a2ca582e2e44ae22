/*
 * Keys for appearance preferences: theme, preview size and delay, page thumbnail size, and ruler
 * display with its unit, each prefixed with the class name.
 */
namespace rallezo.Services.Settings;

public static class AppearanceSettings
{
    public const string Theme           = "AppearanceSettings.Theme";
    public const string PreviewSize     = "AppearanceSettings.PreviewSize";
    public const string PreviewDelay    = "AppearanceSettings.PreviewDelay";
    public const string PageThumbnailSize = "AppearanceSettings.PageThumbnailSize";
    public const string ShowRulers      = "AppearanceSettings.ShowRulers";
    public const string RulerUnit       = "AppearanceSettings.RulerUnit";
}
