// Stands in for MSAL's user token cache: the signed-in account and its last token, in memory until
// MsalCacheHelper registers a file for it, then read from and written to that file on each use.
using System.Text.Json;

namespace Microsoft.Identity.Client;

public interface ITokenCache;

internal sealed record CacheEntry(Account Account, string AccessToken, DateTimeOffset ExpiresOn, string[] Scopes);

internal sealed class TokenCache : ITokenCache
{
    private readonly Lock _gate = new();
    private CacheEntry? _entry;
    private string? _filePath;

    internal void PersistTo(string filePath)
    {
        lock (_gate)
        {
            _filePath = filePath;
        }
    }

    internal CacheEntry? Read()
    {
        lock (_gate)
        {
            if (_filePath is not null)
            {
                _entry = File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<CacheEntry>(File.ReadAllText(_filePath))
                    : null;
            }
            return _entry;
        }
    }

    /// <summary>Null forgets the account: the file, if any, is deleted.</summary>
    internal void Write(CacheEntry? entry)
    {
        lock (_gate)
        {
            _entry = entry;
            if (_filePath is null)
            {
                return;
            }
            if (entry is null)
            {
                File.Delete(_filePath);
            }
            else
            {
                File.WriteAllText(_filePath, JsonSerializer.Serialize(entry));
            }
        }
    }
}
