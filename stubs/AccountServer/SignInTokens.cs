// Stands in for the vendor's web API: its check of the bearer token that the sign-in stand-in
// (stubs/Microsoft.Identity.Client) issues, an HS256 JWT signed with a key both sides share.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AccountServer;

/// <summary>The signed-in caller named by a valid token.</summary>
public sealed record Caller(Guid Id, string? Email, string? Name);

public sealed class SignInTokens(byte[] key)
{
    public const string Issuer = "rallezo-local-signin";

    /// <summary>The key the sign-in stand-in signs with: the setting RALLEZO_SIGNIN_KEY, or else the shared signin.key file.</summary>
    public static SignInTokens FromConfiguration(IConfiguration configuration) =>
        new(Microsoft.Identity.Client.SignInKey.Read(configuration["RALLEZO_SIGNIN_KEY"]));

    /// <summary>
    /// Null unless the header is "Bearer " and an HS256 token with this key's signature, this
    /// issuer, an unexpired exp and a GUID oid.
    /// </summary>
    public Caller? Read(string? authorization)
    {
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return null;
        var parts = authorization["Bearer ".Length..].Trim().Split('.');
        if (parts.Length != 3)
            return null;
        try
        {
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            if (header.RootElement.GetProperty("alg").GetString() != "HS256")
                return null;

            var signature = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(signature, Base64Url.DecodeFromChars(parts[2])))
                return null;

            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var claims = payload.RootElement;
            if (claims.GetProperty("iss").GetString() != Issuer
                || DateTimeOffset.FromUnixTimeSeconds(claims.GetProperty("exp").GetInt64()) <= DateTimeOffset.UtcNow
                || !Guid.TryParse(claims.GetProperty("oid").GetString(), out var id))
                return null;

            return new Caller(id, Text(claims, "email"), Text(claims, "name"));
        }
        catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement claims, string name) =>
        claims.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
