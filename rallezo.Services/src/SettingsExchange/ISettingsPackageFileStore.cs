/*
 * Writes a manifest and contents to a stream, and reads a stream back into a SettingsPackage, the
 * type that the migrator, validator and planner all take.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsPackageFileStore
{
    Task WriteAsync(
        Stream                       destination,
        SettingsPackageManifest      manifest,
        SettingsPackageContents      contents,
        CancellationToken            cancellationToken = default);

    Task<SettingsPackage> ReadAsync(
        Stream            source,
        CancellationToken cancellationToken = default);
}
