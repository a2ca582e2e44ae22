/*
 * Keeps one GUID per device in a file, encrypted with Windows DPAPI for the current user.
 * GetOrCreateAsync returns the stored id. If the file is absent, cannot be decrypted or holds no
 * GUID, it creates a new id and overwrites the file. ClearAsync deletes the file, so the next call
 * generates a fresh id.
 */
using rallezo.Services.License;
using System.Security.Cryptography;
using System.Text;

namespace rallezo.Services.Windows.Licensing
{

    public sealed class WindowsDpapiDeviceIdStore : IDeviceIdStore
    {
        private readonly string _path;

        public WindowsDpapiDeviceIdStore(string deviceIdPath)
        {
            _path = deviceIdPath;
        }

        public async Task<Guid> GetOrCreateAsync()
        {
            Guid? existing = await TryLoadAsync();
            if (existing.HasValue)
            {
                return existing.Value;
            }

            Guid id = Guid.NewGuid();
            await SaveAsync(id);
            return id;
        }

        public Task ClearAsync()
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }

            return Task.CompletedTask;
        }

        private async Task<Guid?> TryLoadAsync()
        {
            if (!File.Exists(_path))
            {
                return null;
            }

            byte[] protectedBytes = await File.ReadAllBytesAsync(_path);
            // This entropy must match the one in SaveAsync. Unprotect fails with any other value,
            // and that failure is treated as no stored id.
            byte[] entropy = Encoding.UTF8.GetBytes("rallezo-deviceid-v1");

            try
            {
                // CurrentUser scope ties the file to one Windows user, so a file from another user
                // throws CryptographicException here.
                byte[] bytes = ProtectedData.Unprotect(
                    protectedBytes,
                    entropy,
                    DataProtectionScope.CurrentUser);

                string text = Encoding.UTF8.GetString(bytes);
                // Decrypted text that does not parse as a GUID also counts as missing, which leads
                // to a new id.
                return Guid.TryParse(text, out Guid id) ? id : null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        private async Task SaveAsync(Guid id)
        {
            byte[] entropy = Encoding.UTF8.GetBytes("rallezo-deviceid-v1");
            byte[] bytes = Encoding.UTF8.GetBytes(id.ToString());

            byte[] protectedBytes = ProtectedData.Protect(
                bytes,
                entropy,
                DataProtectionScope.CurrentUser);

            await File.WriteAllBytesAsync(_path, protectedBytes);
        }
    }
}
