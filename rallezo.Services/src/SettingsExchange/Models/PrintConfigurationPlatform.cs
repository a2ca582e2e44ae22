/*
 * Platforms a print configuration can target; Unknown is zero, so it is the default.
 */
namespace rallezo.Services.SettingsExchange.Models;

public enum PrintConfigurationPlatform
{
    Unknown = 0,
    Windows = 1,
    MacOS = 2
}
