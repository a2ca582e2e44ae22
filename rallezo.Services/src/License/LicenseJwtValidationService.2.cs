/*
 * Validates a license JWT against signing keys from a JSON Web Key Set and checks that its
 * device_id claim matches this machine's device id. Keys come from two sources: the set cached in
 * the JWKS store, or a fresh download through the JWKS API, which is written back into the store.
 * The offline path uses only the cache. The online path tries the cache first and falls back to a
 * refresh when validation or the device check fails. Every path returns false rather than throwing
 * when keys are missing or unparsable, or when the token is rejected.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;

namespace rallezo.Services.License;

public sealed class LicenseJwtValidationService : ILicenseJwtValidationService
{
    /// <summary>
    /// Issuer and audience must equal the token's iss and aud values exactly, since TryValidate
    /// rejects any other value.
    /// </summary>
    private const string Issuer = "rallezo-licensing";
    private const string Audience = "rallezo-app";
    private const string DeviceIdClaimType = "device_id";

    private readonly ILicenseJwksStore _jwksStore;
    private readonly ILicenseJwksApi _jwksApi;
    private readonly IDeviceIdStore _deviceIdStore;

    public LicenseJwtValidationService(
        ILicenseJwksStore jwksStore,
        ILicenseJwksApi jwksApi,
        IDeviceIdStore deviceIdStore)
    {
        _jwksStore = jwksStore;
        _jwksApi = jwksApi;
        _deviceIdStore = deviceIdStore;

        // Ensure we don't rename "device_id" to a URI claim type.
        JwtSecurityTokenHandler.DefaultMapInboundClaims = false;
    }

    /// <summary>
    /// No network call is made, so a token signed with a key that is not in the cached set stays
    /// rejected until a refresh happens through ValidateOnlineAsync or EnsureJwksCachedAsync.
    /// </summary>
    public async Task<bool> ValidateOfflineAsync(string jwt)
    {
        var cachedKeys = await GetCachedSigningKeysAsync();
        if (cachedKeys is null)
        {
            return false;
        }

        var principal = TryValidate(jwt, cachedKeys);
        if (principal is null)
        {
            return false;
        }

        return await DeviceMatchesAsync(principal);
    }

    public async Task<bool> ValidateOnlineAsync(string jwt)
    {
        // 1) Try cached JWKS first.
        var cachedKeys = await GetCachedSigningKeysAsync();
        if (cachedKeys is not null)
        {
            var cachedPrincipal = TryValidate(jwt, cachedKeys);
            // A token that validates but carries another device id also falls through to the
            // refresh, so a mismatch costs one download before false is returned.
            if (cachedPrincipal is not null && await DeviceMatchesAsync(cachedPrincipal))
            {
                return true;
            }
        }

        // 2) Refresh JWKS, retry.
        var refreshedKeys = await RefreshAndGetSigningKeysAsync();
        if (refreshedKeys is null)
        {
            return false;
        }

        var refreshedPrincipal = TryValidate(jwt, refreshedKeys);
        if (refreshedPrincipal is null)
        {
            return false;
        }

        return await DeviceMatchesAsync(refreshedPrincipal);
    }

    /// <summary>
    /// Skips the download while the cached set is younger than 55 minutes, measured from the time
    /// it was saved. For example, a set cached 40 minutes ago is kept, and one cached 60 minutes
    /// ago is fetched again. Refresh failures are ignored here, and nothing is saved in that case.
    /// </summary>
    public async Task EnsureJwksCachedAsync()
    {
        var cached = await _jwksStore.TryLoadAsync();
        if (cached is not null && DateTime.UtcNow - cached.Value.CachedAtUtc < TimeSpan.FromMinutes(55))
        {
            return;
        }

        await RefreshAndGetSigningKeysAsync();
    }

    private async Task<IList<SecurityKey>?> GetCachedSigningKeysAsync()
    {
        var cached = await _jwksStore.TryLoadAsync();
        if (cached is null || string.IsNullOrWhiteSpace(cached.Value.Jwk))
        {
            return null;
        }

        try
        {
            var jwks = new JsonWebKeySet(cached.Value.Jwk);
            return jwks.GetSigningKeys();
        }
        catch
        {
            return null;
        }
    }

    private async Task<IList<SecurityKey>?> RefreshAndGetSigningKeysAsync()
    {
        Refit.ApiResponse<string> resp;
        try
        {
            resp = await _jwksApi.GetJwksJsonAsync();
        }
        catch
        {
            // We simply cannot refresh.
            return null;
        }

        if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(resp.Content))
        {
            return null;
        }

        // The store receives the raw response text and the current UTC time before the text is
        // parsed, so the cache timestamp advances even if parsing below fails.
        await _jwksStore.SaveAsync(resp.Content, DateTime.UtcNow);

        try
        {
            var jwks = new JsonWebKeySet(resp.Content);
            return jwks.GetSigningKeys();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lifetime checks allow one minute of clock skew: a token whose exp passed 30 seconds ago
    /// still validates, and one 90 seconds past does not. A token without exp is rejected because
    /// RequireExpirationTime is set.
    /// </summary>
    private static ClaimsPrincipal? TryValidate(string jwt, IEnumerable<SecurityKey> signingKeys)
    {
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return null;
        }

        JwtSecurityTokenHandler handler = new JwtSecurityTokenHandler();
        TokenValidationParameters validationParameters = new TokenValidationParameters
        {
            RequireSignedTokens = true,
            RequireExpirationTime = true,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(1),

            ValidateIssuerSigningKey = true,
            IssuerSigningKeys = signingKeys,

            ValidateIssuer = true,
            ValidIssuer = Issuer,

            ValidateAudience = true,
            ValidAudience = Audience,
        };

        try
        {
            return handler.ValidateToken(jwt, validationParameters, out _);
        }
        catch
        {
            // Treat any validation error as an invalid JWT.
            return null;
        }
    }

    /// <summary>
    /// A missing, blank or non-Guid claim returns false before the local device id is read.
    /// Otherwise the parsed Guid must equal the id returned by the device id store.
    /// </summary>
    private async Task<bool> DeviceMatchesAsync(ClaimsPrincipal principal)
    {
        var deviceIdClaim = principal.Claims.FirstOrDefault(c => c.Type == DeviceIdClaimType)?.Value;
        if (string.IsNullOrWhiteSpace(deviceIdClaim))
        {
            return false;
        }

        if (!Guid.TryParse(deviceIdClaim, out var tokenDeviceId))
        {
            return false;
        }

        var localDeviceId = await _deviceIdStore.GetOrCreateAsync();
        return tokenDeviceId == localDeviceId;
    }
}
