/*
 * Categories for import issues; General is zero, so it is the default.
 */
namespace rallezo.Services.SettingsExchange.Models;

public enum SettingsImportIssueCategory
{
    General = 0,
    PrinterCompatibility = 1
}
