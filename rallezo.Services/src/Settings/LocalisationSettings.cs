/*
 * Keys for localisation: the length unit, the chosen language and the list of supported languages.
 */
namespace rallezo.Services.Settings;

public static class LocalisationSettings
{
    public const string LengthUnit          = "LocalisationSettings.LengthUnit";
    public const string Language            = "LocalisationSettings.Language";
    public const string SupportedLanguages  = "LocalisationSettings.SupportedLanguages";
}
