/*
 * Writes and reads a settings package as a ZIP archive with two fixed entries, a manifest and the
 * settings contents, each stored as JSON using one shared set of options. WriteAsync creates both
 * entries, one after the other, on a stream the caller owns. ReadAsync requires both entries,
 * deserializes each, and pairs them into a SettingsPackage. Any failure while reading, other than
 * cancellation, is reported as InvalidDataException, so callers need to catch only that type.
 */
using System.IO.Compression;
using System.Text.Json;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

/// <summary>
/// Serializes settings packages to the RALLEZO container format. The package is
/// a ZIP archive containing a manifest entry and a settings entry, each carrying indented JSON.
/// </summary>
public sealed class SettingsPackageFileStore : ISettingsPackageFileStore
{
    private const string ManifestEntryName = "manifest.json";
    private const string SettingsEntryName = "settings.json";

    /// <summary>
    /// The same options are used for writing and reading, so property names written in the
    /// Web-default camelCase bind again on import.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public async Task WriteAsync(Stream destination, SettingsPackageManifest manifest,
        SettingsPackageContents contents, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(contents);

        // leaveOpen leaves the stream for the caller to close. Disposing the archive at the end of
        // the method finishes writing the ZIP.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);

        var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
        // Each entry stream is closed before the next entry is created, because a Create-mode
        // archive allows only one open entry at a time.
        await using (var manifestStream = manifestEntry.Open())
        {
            await JsonSerializer.SerializeAsync(manifestStream, manifest, JsonOptions, cancellationToken);
        }

        var settingsEntry = archive.CreateEntry(SettingsEntryName, CompressionLevel.Optimal);
        await using (var settingsStream = settingsEntry.Open())
        {
            await JsonSerializer.SerializeAsync(settingsStream, contents, JsonOptions, cancellationToken);
        }
    }

    public async Task<SettingsPackage> ReadAsync(Stream source, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        try
        {
            ZipArchive archive;
            // The open is wrapped on its own so that a file that is not a ZIP gets the user-facing
            // message, with the original exception kept as the inner exception.
            try
            {
                archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
            }
            catch (InvalidDataException exception)
            {
                throw new InvalidDataException("The selected file is not a valid RALLEZO settings package.", exception);
            }

            using (archive)
            {
                // Both entries are looked up by exact name before either is read, so a package
                // missing either one fails before any deserialization.
                var manifestEntry = archive.GetEntry(ManifestEntryName)
                    ?? throw new InvalidDataException($"The settings package does not contain '{ManifestEntryName}'.");
                var settingsEntry = archive.GetEntry(SettingsEntryName)
                    ?? throw new InvalidDataException($"The settings package does not contain '{SettingsEntryName}'.");

                SettingsPackageManifest manifest;
                await using (var manifestStream = manifestEntry.Open())
                {
                    // A JSON document that is just null deserializes to null, and that is turned
                    // into an error here.
                    manifest = await JsonSerializer.DeserializeAsync<SettingsPackageManifest>(
                                   manifestStream, JsonOptions, cancellationToken)
                               ?? throw new InvalidDataException("The settings package manifest could not be read.");
                }

                SettingsPackageContents contents;
                await using (var settingsStream = settingsEntry.Open())
                {
                    contents = await JsonSerializer.DeserializeAsync<SettingsPackageContents>(
                                   settingsStream, JsonOptions, cancellationToken)
                               ?? throw new InvalidDataException("The settings package data could not be read.");
                }

                return new SettingsPackage(manifest, contents);
            }
        }
        catch (InvalidDataException)
        {
            // The specific messages built above are rethrown unchanged, so the general catch below
            // does not rewrap them.
            throw;
        }
        catch (JsonException exception)
        {
            // Malformed JSON, or values that do not bind to the model types, end up here.
            throw new InvalidDataException("The settings package contains invalid JSON.", exception);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new InvalidDataException("The selected file is not a valid RALLEZO settings package.", exception);
        }
    }
}
