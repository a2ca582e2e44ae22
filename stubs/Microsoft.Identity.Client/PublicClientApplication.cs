// Stands in for MSAL's public client: interactive sign-in signs in the one local account, silent
// sign-in returns that account's token (renewed near expiry) while it is in the cache.
namespace Microsoft.Identity.Client;

internal sealed class PublicClientApplication(string clientId) : IPublicClientApplication
{
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(5);

    private readonly TokenCache _cache = new();

    public ITokenCache UserTokenCache => _cache;

    public Task<IEnumerable<IAccount>> GetAccountsAsync() =>
        Task.FromResult<IEnumerable<IAccount>>(_cache.Read() is { } entry ? [entry.Account] : []);

    public AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes) =>
        new(this, scopes.ToArray());

    public AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account) =>
        new(this, scopes.ToArray(), account);

    public Task RemoveAsync(IAccount account)
    {
        if (_cache.Read() is { } entry && entry.Account.Is(account))
        {
            _cache.Write(null);
        }
        return Task.CompletedTask;
    }

    internal AuthenticationResult SignInInteractively(string[] scopes) =>
        Issue(LocalSignIn.ConfiguredAccount(), scopes);

    internal AuthenticationResult SignInSilently(string[] scopes, IAccount? account)
    {
        if (account is null)
        {
            throw new MsalUiRequiredException(MsalError.UserNullError, "No account was given for silent sign-in.");
        }

        var entry = _cache.Read();
        if (entry is null || !entry.Account.Is(account))
        {
            throw new MsalUiRequiredException(MsalError.NoTokensFoundError, $"No token is cached for {account.Username}.");
        }

        return entry.ExpiresOn - RenewBefore > DateTimeOffset.UtcNow && scopes.All(entry.Scopes.Contains)
            ? new AuthenticationResult(entry.AccessToken, entry.Account, entry.ExpiresOn)
            : Issue(entry.Account, scopes);
    }

    private AuthenticationResult Issue(Account account, string[] scopes)
    {
        var (token, expiresOn) = LocalSignIn.IssueToken(account, scopes, clientId);
        // The cache holds a single entry, so each token issued replaces the account and scopes
        // before it, unlike MSAL's cache, which keeps tokens for several accounts and scope sets.
        _cache.Write(new CacheEntry(account, token, expiresOn, scopes));
        return new AuthenticationResult(token, account, expiresOn);
    }
}
