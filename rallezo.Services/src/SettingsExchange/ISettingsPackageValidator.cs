/*
 * Checks a package and returns the preview that ISettingsImportPlanner.BuildAsync needs.
 */
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsPackageValidator
{
    SettingsImportPreview Validate(SettingsPackage package);
}
