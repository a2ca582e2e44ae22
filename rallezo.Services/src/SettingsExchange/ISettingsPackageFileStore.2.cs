/*
 * Package file I/O: WriteAsync puts a manifest and contents onto a stream, and ReadAsync reads a
 * stream back as a SettingsPackage; both are cancellable.
 */
using rallezo.Services.SettingsExchange.Models;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace rallezo.Services.SettingsExchange;

public interface ISettingsPackageFileStore
{
    Task WriteAsync(
        Stream destination,
        SettingsPackageManifest manifest,
        SettingsPackageContents contents,
        CancellationToken cancellationToken = default);

    Task<SettingsPackage> ReadAsync(
        Stream source,
        CancellationToken cancellationToken = default);
}
