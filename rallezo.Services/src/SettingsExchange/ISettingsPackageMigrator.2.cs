/*
 * Synchronously turns a SettingsPackage into a SettingsPackage, with no cancellation token.
 */
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsPackageMigrator
{
    SettingsPackage MigrateToCurrent(SettingsPackage package);
}
