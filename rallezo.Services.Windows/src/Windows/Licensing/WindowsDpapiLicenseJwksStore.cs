/*
 * Stores a fetched JWKS document and its fetch time as a JSON payload in one file, encrypted with
 * DPAPI for the current user. SaveAsync serialises, protects and overwrites the file. TryLoadAsync
 * reverses those steps and returns null when the file is missing or cannot be decrypted.
 * ClearAsync deletes the file.
 */
using rallezo.Services.License;
using rallezo.Services.License.Models;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace rallezo.Services.Windows.Licensing
{
    public sealed class WindowsDpapiLicenseJwksStore : ILicenseJwksStore
    {
        private readonly string _path;

        public WindowsDpapiLicenseJwksStore(string jwksPath)
        {
            _path = jwksPath;
        }

        public async Task SaveAsync(string jwksJson, DateTime fetchedUtc)
        {
            string payload = JsonSerializer.Serialize(new JwksPayload(jwksJson, fetchedUtc));
            byte[] plaintext = Encoding.UTF8.GetBytes(payload);
            // The entropy must be identical here and in TryLoadAsync. It differs from the other
            // stores' values, so their files cannot be decrypted as JWKS.
            byte[] entropy = Encoding.UTF8.GetBytes("rallezo-license-jwks-v1");

            byte[] protectedBytes = ProtectedData.Protect(
                plaintext,
                entropy,
                DataProtectionScope.CurrentUser);

            await File.WriteAllBytesAsync(_path, protectedBytes);
        }

        public async Task<(string JwksJson, DateTime FetchedUtc)?> TryLoadAsync()
        {
            if (!File.Exists(_path)) return null;

            byte[] protectedBytes = await File.ReadAllBytesAsync(_path);
            byte[] entropy = Encoding.UTF8.GetBytes("rallezo-license-jwks-v1");

            byte[]? plaintext;
            try
            {
                plaintext = ProtectedData.Unprotect(
                    protectedBytes,
                    entropy,
                    DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // A file from another user or with other entropy reads as if nothing were stored.
                return null;
            }

            string json = Encoding.UTF8.GetString(plaintext);
            // Only decryption errors are caught above, so malformed JSON surfaces as an exception.
            // A literal JSON null gives null.
            JwksPayload? payload = JsonSerializer.Deserialize<JwksPayload>(json);
            return payload is null ? null : (payload.JwksJson, payload.FetchedUtc);
        }

        public Task ClearAsync()
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }

            return Task.CompletedTask;
        }
    }
}
