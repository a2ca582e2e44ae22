// Stands in for MSAL's AuthenticationResult and IAccount: the signed-in account and its access token.
namespace Microsoft.Identity.Client;

public sealed class AuthenticationResult
{
    internal AuthenticationResult(string accessToken, IAccount account, DateTimeOffset expiresOn)
    {
        AccessToken = accessToken;
        Account = account;
        ExpiresOn = expiresOn;
    }

    public string AccessToken { get; }

    public IAccount Account { get; }

    public DateTimeOffset ExpiresOn { get; }
}

public interface IAccount
{
    string Username { get; }
}

/// <summary>The local account; its object id is made from its name, so it stays the same across runs.</summary>
internal sealed record Account(string Username, Guid ObjectId) : IAccount
{
    public bool Is(IAccount other) => string.Equals(Username, other.Username, StringComparison.OrdinalIgnoreCase);
}
