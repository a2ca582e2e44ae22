/*
 * Builds, from export options, the manifest and contents pair that
 * ISettingsPackageFileStore.WriteAsync takes.
 */
using rallezo.Services.SettingsExchange.Models;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsPackageBuilder
{
    Task<(SettingsPackageManifest Manifest, SettingsPackageContents Contents)> BuildAsync(
        SettingsExportOptions options,
        CancellationToken cancellationToken = default);
}
