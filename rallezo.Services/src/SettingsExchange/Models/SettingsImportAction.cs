/*
 * Actions an import can take on an item; Create is zero, so it is the default.
 */
namespace rallezo.Services.SettingsExchange.Models;

public enum SettingsImportAction
{
    Create  = 0,
    Update  = 1,
    Delete  = 2,
    Retain  = 3,
    Unchanged = 4,
    Skip    = 5
}
