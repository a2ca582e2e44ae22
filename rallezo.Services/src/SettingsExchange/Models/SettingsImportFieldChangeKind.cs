/*
 * Kinds of field change in an import; Updated is zero, so it is the default.
 */
namespace rallezo.Services.SettingsExchange.Models;

public enum SettingsImportFieldChangeKind
{
    Updated = 0,
    Added = 1,
    Removed = 2
}
