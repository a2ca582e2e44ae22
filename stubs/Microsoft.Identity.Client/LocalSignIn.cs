// Stands in for Microsoft's sign-in service: it signs in one local account and issues its access
// tokens, HS256 JWTs that the account server stand-in (stubs/AccountServer) checks with the same key.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Microsoft.Identity.Client;

internal static class LocalSignIn
{
    private const string Issuer = "rallezo-local-signin";
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    /// <summary>The account named by RALLEZO_SIGNIN_ACCOUNT, by default user@localhost.</summary>
    internal static Account ConfiguredAccount()
    {
        var name = Environment.GetEnvironmentVariable("RALLEZO_SIGNIN_ACCOUNT") is { Length: > 0 } set
            ? set.Trim()
            : "user@localhost";
        var objectId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant())).AsSpan(0, 16));
        return new Account(name, objectId);
    }

    /// <summary>
    /// The audience is the resource the first scope names (the part before its last '/'), else the
    /// client id; scp lists the scopes' own names.
    /// </summary>
    internal static (string Token, DateTimeOffset ExpiresOn) IssueToken(Account account, string[] scopes, string clientId)
    {
        var now = DateTimeOffset.UtcNow;
        var expiresOn = now + Lifetime;
        var first = scopes.FirstOrDefault() ?? "";
        var claims = new Dictionary<string, object>
        {
            ["iss"] = Issuer,
            ["aud"] = first.Contains('/') ? first[..first.LastIndexOf('/')] : clientId,
            ["sub"] = account.ObjectId.ToString(),
            ["oid"] = account.ObjectId.ToString(),
            ["preferred_username"] = account.Username,
            ["email"] = account.Username,
            ["name"] = account.Username.Split('@')[0],
            ["scp"] = string.Join(' ', scopes.Select(s => s[(s.LastIndexOf('/') + 1)..])),
            ["azp"] = clientId,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["nbf"] = now.ToUnixTimeSeconds(),
            ["exp"] = expiresOn.ToUnixTimeSeconds(),
        };
        var unsigned = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }))
            + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signature = HMACSHA256.HashData(SignInKey.Read(Environment.GetEnvironmentVariable("RALLEZO_SIGNIN_KEY")), Encoding.ASCII.GetBytes(unsigned));
        return (unsigned + "." + Base64Url.EncodeToString(signature), expiresOn);
    }
}
