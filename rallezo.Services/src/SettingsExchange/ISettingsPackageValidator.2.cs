using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

/// <summary>
/// Validates a parsed SettingsPackage document.
/// </summary>
public interface ISettingsPackageValidator
{
    /// <summary>
    /// Validates the supplied package and returns a <see cref="SettingsImportPreview"/>
    /// describing whether the payload is acceptable.
    /// </summary>
    SettingsImportPreview Validate(SettingsPackage package);
}
