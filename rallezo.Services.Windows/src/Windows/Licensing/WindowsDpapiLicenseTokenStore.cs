/*
 * Stores a license JWT and its expiry as a JSON payload in one file, encrypted with DPAPI for the
 * current user. SaveAsync serialises, protects and overwrites the file. TryLoadAsync decrypts and
 * deserialises it, returning null when the file is missing or undecryptable. ClearAsync removes
 * it.
 */
using rallezo.Services.License;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace rallezo.Services.Windows.Licensing
{
    public sealed class WindowsDpapiLicenseTokenStore : ILicenseTokenStore
    {
        private readonly string _path;

        public WindowsDpapiLicenseTokenStore(string licensePath)
        {
            _path = licensePath;
        }

        public async Task SaveAsync(string jwt, DateTime expiresUtc)
        {
            string payload = JsonSerializer.Serialize(new Payload(jwt, expiresUtc));
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            // The entropy must match the one in TryLoadAsync. Because it is distinct from the
            // other stores' values, their files cannot be unprotected here.
            byte[] entropy = Encoding.UTF8.GetBytes("rallezo-app-license-v1");

            byte[] protectedBytes = ProtectedData.Protect(
                bytes,
                entropy,
                DataProtectionScope.CurrentUser);

            await File.WriteAllBytesAsync(_path, protectedBytes);
        }

        public async Task<(string Jwt, DateTime ExpiresUtc)?> TryLoadAsync()
        {
            if (!File.Exists(_path)) return null;

            byte[] protectedBytes = await File.ReadAllBytesAsync(_path);
            byte[] entropy = Encoding.UTF8.GetBytes("rallezo-app-license-v1");

            byte[]? bytes;
            try
            {
                bytes = ProtectedData.Unprotect(
                    protectedBytes,
                    entropy,
                    DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // Any decryption failure, such as a file written by another Windows user, is
                // reported as no stored license.
                return null;
            }

            string json = Encoding.UTF8.GetString(bytes);
            var payload = JsonSerializer.Deserialize<Payload>(json);
            // JSON parse errors are not caught and reach the caller. A JSON null payload returns
            // null.
            return payload is null ? null : (payload.Jwt, payload.ExpiresUtc);
        }

        public Task ClearAsync()
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Its property names become the stored JSON keys, so renaming them breaks reading files
        /// saved earlier.
        /// </summary>
        private sealed record Payload(string Jwt, DateTime ExpiresUtc);
    }
}
