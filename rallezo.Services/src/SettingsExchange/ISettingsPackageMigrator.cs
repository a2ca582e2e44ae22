/*
 * Converts a settings package to the current format and returns the resulting package.
 */
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsPackageMigrator
{
    SettingsPackage MigrateToCurrent(SettingsPackage package);
}
