// Stands in for Microsoft.Identity.Client.Extensions.Msal's MsalCacheHelper: it keeps a client's
// token cache in the file the storage settings name, so a sign-in outlasts the process.
namespace Microsoft.Identity.Client.Extensions.Msal;

public sealed class MsalCacheHelper
{
    private readonly StorageCreationProperties _properties;

    private MsalCacheHelper(StorageCreationProperties properties) => _properties = properties;

    public static Task<MsalCacheHelper> CreateAsync(StorageCreationProperties storageCreationProperties)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(storageCreationProperties.CacheFilePath)!);
        return Task.FromResult(new MsalCacheHelper(storageCreationProperties));
    }

    /// <summary>Writes and reads back a probe beside the cache file; throws when the folder can't hold it.</summary>
    public void VerifyPersistence()
    {
        var probe = _properties.CacheFilePath + ".probe";
        var written = Guid.NewGuid().ToString();
        File.WriteAllText(probe, written);
        try
        {
            if (File.ReadAllText(probe) != written)
            {
                throw new IOException($"The token cache folder did not keep what was written to {probe}.");
            }
        }
        finally
        {
            File.Delete(probe);
        }
    }

    public void RegisterCache(ITokenCache tokenCache) => ((TokenCache)tokenCache).PersistTo(_properties.CacheFilePath);
}
