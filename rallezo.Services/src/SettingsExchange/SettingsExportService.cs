/*
 * Exports settings by asking the package builder for a manifest and contents, passing both to the
 * file store to write into the caller's stream, and then returning a summary. The builder has to
 * finish before anything is written, and the result is taken from the manifest rather than from
 * what was written.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

/// <summary>
/// Coordinates export without deciding which rows are safe to include. That keeps
/// security-sensitive filtering inside the package builder, where it can be tested
/// independently from file I/O.
/// </summary>
public sealed class SettingsExportService : ISettingsExportService
{
    private readonly ISettingsPackageBuilder _packageBuilder;
    private readonly ISettingsPackageFileStore _fileStore;

    public SettingsExportService(
        ISettingsPackageBuilder packageBuilder,
        ISettingsPackageFileStore fileStore)
    {
        _packageBuilder = packageBuilder;
        _fileStore = fileStore;
    }

    public async Task<SettingsExportResult> ExportAsync(
        Stream destination,
        SettingsExportOptions options,
        CancellationToken cancellationToken = default)
    {
        // Null arguments throw here, before any package is built or written.
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(options);

        var (manifest, contents) = await _packageBuilder.BuildAsync(
            options,
            cancellationToken);

        await _fileStore.WriteAsync(
            destination,
            manifest,
            contents,
            cancellationToken);

        // The credential and printer-driver flags are copied from the manifest, so they report
        // what the builder included.
        return new SettingsExportResult
        {
            PackageId = manifest.PackageId,
            FormatVersion = manifest.FormatVersion,
            Contents = manifest.Contents,
            ContainsCredentials = manifest.ContainsCredentials,
            ContainsPrinterDriverSettings = manifest.ContainsPrinterDriverSettings
        };
    }
}
