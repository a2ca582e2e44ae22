// Stands in for MSAL's IPublicClientApplication: the account and token calls the app makes.
namespace Microsoft.Identity.Client;

public interface IPublicClientApplication
{
    ITokenCache UserTokenCache { get; }

    Task<IEnumerable<IAccount>> GetAccountsAsync();

    AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes);

    AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account);

    Task RemoveAsync(IAccount account);
}
