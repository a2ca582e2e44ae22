/*
 * Reads and writes settings packages as zip archives that hold two JSON entries, one for the
 * manifest and one for the settings contents. WriteAsync serializes both into a new archive on the
 * caller's stream. ReadAsync opens the archive, requires both entries, deserializes them and pairs
 * them into a SettingsPackage. Once the null check has passed, every read failure surfaces as
 * InvalidDataException, so callers need to handle only one exception type.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.SettingsExchange;

public sealed class SettingsPackageFileStore : ISettingsPackageFileStore
{
    /// <summary>
    /// WriteAsync and ReadAsync share these entry names; changing one makes packages written under
    /// the old name unreadable.
    /// </summary>
    private const string ManifestEntryName = "manifest.json";
    private const string SettingsEntryName = "settings.json";

    /// <summary>
    /// Web defaults write camelCase property names. Case-insensitive matching lets reading accept
    /// either casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public async Task WriteAsync(
        Stream destination,
        SettingsPackageManifest manifest,
        SettingsPackageContents contents,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(contents);

        using ZipArchive archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);

        ZipArchiveEntry manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
        // In Create mode only one entry can be open at a time, so each entry stream is disposed
        // before the next entry is created.
        await using (Stream manifestStream = manifestEntry.Open())
        {
            await JsonSerializer.SerializeAsync(manifestStream, manifest, JsonOptions, cancellationToken);
        }

        ZipArchiveEntry settingsEntry = archive.CreateEntry(SettingsEntryName, CompressionLevel.Optimal);
        await using (Stream settingsStream = settingsEntry.Open())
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
            // Only a failure to open the archive is wrapped here. Without this, the outer handler
            // would rethrow the library's InvalidDataException unchanged, with its own message.
            try
            {
                archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true);
            }
            catch (InvalidDataException exception)
            {
                throw new InvalidDataException("The selected file is not a valid RALLEZO settings package.", exception);
            }

            // Disposing the archive leaves source open because of leaveOpen.
            using (archive)
            {
                ZipArchiveEntry? manifestEntry = archive.GetEntry(ManifestEntryName);
                if (manifestEntry is null)
                {
                    throw new InvalidDataException("The settings package does not contain 'manifest.json'.");
                }

                ZipArchiveEntry? settingsEntry = archive.GetEntry(SettingsEntryName);
                if (settingsEntry is null)
                {
                    throw new InvalidDataException("The settings package does not contain 'settings.json'.");
                }

                SettingsPackageManifest? manifest;
                await using (Stream manifestStream = manifestEntry.Open())
                {
                    // A JSON null literal deserializes to null rather than throwing, so it is
                    // caught by the check below.
                    manifest = await JsonSerializer
                        .DeserializeAsync<SettingsPackageManifest>(manifestStream, JsonOptions, cancellationToken);
                }

                if (manifest is null)
                {
                    throw new InvalidDataException("The settings package manifest could not be read.");
                }

                SettingsPackageContents? contents;
                await using (Stream settingsStream = settingsEntry.Open())
                {
                    contents = await JsonSerializer
                        .DeserializeAsync<SettingsPackageContents>(settingsStream, JsonOptions, cancellationToken);
                }

                if (contents is null)
                {
                    throw new InvalidDataException("The settings package data could not be read.");
                }

                return new SettingsPackage(manifest, contents);
            }
        }
        catch (InvalidDataException)
        {
            // Rethrown unchanged so that the specific messages above, such as a missing entry,
            // reach the caller instead of the generic text below.
            throw;
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The settings package contains invalid JSON.", exception);
        }
        catch (Exception exception)
        {
            // Any other failure, such as an I/O error while reading an entry, becomes the generic
            // invalid-package error, with the original kept as the inner exception.
            throw new InvalidDataException("The selected file is not a valid RALLEZO settings package.", exception);
        }
    }
}
