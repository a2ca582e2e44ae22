// Stands in for MSAL's PublicClientApplicationBuilder: the settings the app chains before Build.
namespace Microsoft.Identity.Client;

public sealed class PublicClientApplicationBuilder
{
    private readonly string _clientId;

    private PublicClientApplicationBuilder(string clientId) => _clientId = clientId;

    public static PublicClientApplicationBuilder Create(string clientId) => new(clientId);

    /// <summary>No request leaves this machine, so the authority is never contacted.</summary>
    public PublicClientApplicationBuilder WithAuthority(string authorityUri, bool validateAuthority = true) => this;

    /// <summary>Sign-in opens no browser here, so nothing is redirected.</summary>
    public PublicClientApplicationBuilder WithRedirectUri(string redirectUri) => this;

    public IPublicClientApplication Build() => new PublicClientApplication(_clientId);
}
