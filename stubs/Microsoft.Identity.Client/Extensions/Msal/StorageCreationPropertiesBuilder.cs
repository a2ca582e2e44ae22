// Stands in for Microsoft.Identity.Client.Extensions.Msal's storage settings: where the token cache is kept.
namespace Microsoft.Identity.Client.Extensions.Msal;

public sealed class StorageCreationPropertiesBuilder(string cacheFileName, string cacheDirectory)
{
    /// <summary>The stand-in keeps its cache in the file on every platform, so the keychain names go unused.</summary>
    public StorageCreationPropertiesBuilder WithMacKeyChain(string serviceName, string accountName) => this;

    public StorageCreationProperties Build() => new(Path.Join(cacheDirectory, cacheFileName));
}

public sealed class StorageCreationProperties
{
    internal StorageCreationProperties(string cacheFilePath) => CacheFilePath = cacheFilePath;

    public string CacheFilePath { get; }
}
