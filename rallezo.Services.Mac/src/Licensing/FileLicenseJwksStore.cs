/*
 * Keeps the latest JWKS document and its fetch time in one JSON file at the given path, storing
 * the raw JWKS text as a string field of a small payload record. Saves go through a sibling .tmp
 * file that then replaces the target. Every read or clear failure becomes a null result or is
 * ignored, so a damaged file looks the same to callers as a missing one.
 */
using rallezo.Services.License;
using rallezo.Services.License.Models;
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace rallezo.Services.Mac.Licensing
{
    public sealed class FileLicenseJwksStore : ILicenseJwksStore
    {
        private readonly string _filePath;
        private readonly JsonSerializerOptions _jsonOptions;

        public FileLicenseJwksStore(string filePath)
        {
            _filePath = filePath;
            // Only WriteIndented is set; reading uses the default options, which still match
            // because no naming policy is changed.
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = false
            };
        }

        public async Task SaveAsync(
            string jwksJson,
            DateTime fetchedUtc)
        {
            JwksPayload payload = new(jwksJson, fetchedUtc);
            string json = JsonSerializer.Serialize(payload, _jsonOptions);

            string? tempPath =
                _filePath +
                ".tmp";

            // Writing to the temp file first means a failed write leaves the existing file
            // untouched; a leftover .tmp from an earlier call is simply overwritten.
            await System.IO.File.WriteAllTextAsync(
                tempPath,
                json,
                Encoding.UTF8);

            // File.Move without the overwrite flag throws when the target exists, so the old file
            // is deleted first.
            if (System.IO.File.Exists(_filePath))
            {
                System.IO.File.Delete(_filePath);
            }

            System.IO.File.Move(
                tempPath,
                _filePath);
        }

        public async Task<(string JwksJson, DateTime FetchedUtc)?> TryLoadAsync()
        {
            if (!System.IO.File.Exists(_filePath))
            {
                return null;
            }

            // Any read or parse exception, including malformed JSON, falls to the catch and yields
            // null.
            try
            {
                string? json =
                    await System.IO.File.ReadAllTextAsync(
                        _filePath,
                        Encoding.UTF8);

                if (string.IsNullOrWhiteSpace(json))
                {
                    return null;
                }

                JwksPayload? payload =
                    JsonSerializer.Deserialize<JwksPayload>(json);

                if (payload == null ||
                    string.IsNullOrWhiteSpace(payload.JwksJson))
                {
                    return null;
                }

                return (payload.JwksJson, payload.FetchedUtc);
            }
            catch
            {
                return null;
            }
        }

        public Task ClearAsync()
        {
            try
            {
                if (System.IO.File.Exists(_filePath))
                {
                    System.IO.File.Delete(_filePath);
                }
            }
            catch
            {
            }

            return Task.CompletedTask;
        }
    }
}
