/*
 * Import issue severities; Warning is zero, so an unset severity reads as Warning.
 */
namespace rallezo.Services.SettingsExchange.Models;

public enum SettingsImportIssueSeverity
{
    Warning = 0,
    Error   = 1
}
