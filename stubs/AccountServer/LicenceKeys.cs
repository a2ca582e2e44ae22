// Stands in for the vendor's web API: the licence server's public signing keys (JWKS). A fresh RSA
// key is made at each start; since this licence server grants no licence, it signs nothing.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace AccountServer;

public sealed class LicenceKeys
{
    public LicenceKeys()
    {
        using var rsa = RSA.Create(2048);
        var key = rsa.ExportParameters(false);
        JwksJson = JsonSerializer.Serialize(new
        {
            keys = new[]
            {
                new
                {
                    kty = "RSA",
                    use = "sig",
                    alg = "RS256",
                    kid = Convert.ToHexStringLower(SHA256.HashData(key.Modulus!))[..16],
                    n = Base64Url.EncodeToString(key.Modulus),
                    e = Base64Url.EncodeToString(key.Exponent),
                },
            },
        });
    }

    public string JwksJson { get; }
}
