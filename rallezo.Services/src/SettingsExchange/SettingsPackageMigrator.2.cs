/*
 * Checks that a package's manifest names the expected format and a version this code can handle.
 * Version 1 returns the same package instance unchanged. A higher version such as 2 throws a
 * newer-version error, and zero or a negative version throws an unsupported-version error.
 */
using System.IO;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public sealed class SettingsPackageMigrator : ISettingsPackageMigrator
{
    public SettingsPackage MigrateToCurrent(SettingsPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);

        if (!string.Equals(package.Manifest.Format, "rallezo.settings", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Unsupported package format '{package.Manifest.Format}'.");
        }

        if (package.Manifest.FormatVersion > 1)
        {
            throw new InvalidDataException("This settings package was created by a newer version of RALLEZO.");
        }

        if (package.Manifest.FormatVersion == 1)
        {
            return package;
        }

        throw new InvalidDataException(
            $"Settings package version '{package.Manifest.FormatVersion}' " +
            "is not supported by this version of RALLEZO.");
    }
}
