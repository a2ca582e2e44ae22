/*
 * Gathers settings under the export options into a manifest and contents pair, the same two parts
 * that ISettingsPackageFileStore.WriteAsync takes.
 */
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsPackageBuilder
{
    Task<(SettingsPackageManifest Manifest, SettingsPackageContents Contents)> BuildAsync(
        SettingsExportOptions options,
        CancellationToken cancellationToken = default);
}
