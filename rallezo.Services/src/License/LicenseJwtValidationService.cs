/*
 * Checks licence tokens against signing keys from a key set, using the stored copy or a newly
 * fetched one. Each check validates the signature, issuer, audience and expiry, then requires the
 * device_id claim to equal this device's id. The offline check uses only stored keys. The online
 * check tries stored keys first and fetches fresh keys only on failure. Fetched keys are saved
 * with their fetch time, which also decides whether the stored set is fresh enough.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using rallezo.Services.License.Models;
using ILicenseJwksApi = rallezo.Services.License.ILicenseJwksApi;
using IDeviceIdStore = rallezo.Services.License.IDeviceIdStore;
using JWTHandler = System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler;

namespace rallezo.Services.License;

public sealed class LicenseJwtValidationService(
    ILicenseJwksStore jwksStore, 
    ILicenseJwksApi jwksApi, 
    IDeviceIdStore deviceIdStore, 
    ILogger<ILicenseJwtValidationService> logger) : ILicenseJwtValidationService
{
    private const string Issuer = "rallezo-licensing";
    private const string Audience = "rallezo-app";
    private const string DeviceIdClaimType = "device_id";

    static LicenseJwtValidationService()
    {
        // Disable inbound claim type mapping so claims keep their JWT names.
        JWTHandler.DefaultMapInboundClaims = false;
    }

    /// <summary>
    /// Never touches the network. Returns false when there are no usable stored keys, the token
    /// fails validation, or the device differs.
    /// </summary>
    public async Task<bool> ValidateOfflineAsync(string jwt)
    {
        var keys = await GetCachedSigningKeysAsync();
        if (keys is null)
        {
            return false;
        }

        var principal = TryValidate(jwt, keys);
        if (principal is null)
        {
            return false;
        }

        return await DeviceMatchesAsync(principal);
    }

    public async Task<OnlineLicenseCheck> ValidateOnlineAsync(string jwt)
    {
        var shownInvalid = false;
        var cachedKeys = await GetCachedSigningKeysAsync();
        if (cachedKeys is not null)
        {
            // The flag records whether the failure came from no stored key matching the token's
            // key id.
            var principal = TryValidate(jwt, cachedKeys, out var keyNotKept);
            if (principal is not null && await DeviceMatchesAsync(principal))
            {
                return OnlineLicenseCheck.Valid;
            }

            // Only a rejection by a key that was found counts as proof of invalidity. A missing
            // key may mean the keys have changed, so it is left for the refresh to decide.
            shownInvalid = !keyNotKept;
        }

        var refreshedKeys = await RefreshAndGetSigningKeysAsync();
        if (refreshedKeys is null)
        {
            // When the fetch fails, the result is Invalid only if stored keys already rejected the
            // token. No stored keys, or an unmatched key, gives Undetermined.
            return shownInvalid ? OnlineLicenseCheck.Invalid : OnlineLicenseCheck.Undetermined;
        }

        var refreshedPrincipal = TryValidate(jwt, refreshedKeys);
        if (refreshedPrincipal is null || !await DeviceMatchesAsync(refreshedPrincipal))
        {
            return OnlineLicenseCheck.Invalid;
        }

        return OnlineLicenseCheck.Valid;
    }

    public async Task EnsureJwksCachedAsync()
    {
        var cached = await jwksStore.TryLoadAsync();
        // Stored keys younger than 55 minutes are kept as they are, and anything older or absent
        // triggers a fetch.
        if (cached is not null && DateTime.UtcNow - cached.Value.FetchedUtc < TimeSpan.FromMinutes(55))
        {
            return;
        }

        await RefreshAndGetSigningKeysAsync();
    }

    /// <summary>
    /// Returns null for a missing entry, blank JSON or JSON that cannot be parsed into a key set.
    /// </summary>
    private async Task<IList<SecurityKey>?> GetCachedSigningKeysAsync()
    {
        var cached = await jwksStore.TryLoadAsync();
        if (cached is null || string.IsNullOrWhiteSpace(cached.Value.JwksJson))
        {
            return null;
        }

        try
        {
            var jwks = new JsonWebKeySet(cached.Value.JwksJson);
            return jwks.GetSigningKeys();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null on a transport exception, a non-success status, a blank body, unparseable JSON
    /// or an empty key set. In every one of these cases the stored copy is left untouched.
    /// </summary>
    private async Task<IList<SecurityKey>?> RefreshAndGetSigningKeysAsync()
    {
        Refit.ApiResponse<string> resp;
        try
        {
            resp = await jwksApi.GetJwksJsonAsync();
        }
        catch
        {
            return null;
        }

        if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(resp.Content))
        {
            return null;
        }

        IList<SecurityKey> keys;
        try
        {
            var jwks = new JsonWebKeySet(resp.Content);
            keys = jwks.GetSigningKeys();
        }
        catch
        {
            return null;
        }

        if (keys.Count == 0)
        {
            return null;
        }

        try
        {
            // Saving happens only after the keys parsed and were non-empty. A failed save is
            // logged, and the fetched keys are still returned.
            await jwksStore.SaveAsync(resp.Content, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to persist license signing keys to storage");
        }

        return keys;
    }

    private static ClaimsPrincipal? TryValidate(string jwt, IEnumerable<SecurityKey> signingKeys) => TryValidate(jwt, signingKeys, out _);

    /// <summary>
    /// Blank tokens are rejected before parsing. keyNotFound is true only when the handler threw
    /// SecurityTokenSignatureKeyNotFoundException, and every other failure just returns null.
    /// </summary>
    private static ClaimsPrincipal? TryValidate(string jwt, IEnumerable<SecurityKey> signingKeys, out bool keyNotFound)
    {
        keyNotFound = false;
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return null;
        }

        var handler = new JWTHandler();

        // The token must be signed and carry an expiry. The signature must come from one of the
        // given keys, the issuer and audience must match the constants, and expiry allows one
        // minute of clock skew.
        var validationParameters = new TokenValidationParameters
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
            ValidAudience = Audience
        };

        try
        {
            var principal = handler.ValidateToken(jwt, validationParameters, out _);
            return principal;
        }
        catch (SecurityTokenSignatureKeyNotFoundException)
        {
            keyNotFound = true;
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Fails when the claim is missing, blank or not a GUID. Otherwise it compares the claim with
    /// the locally stored device id.
    /// </summary>
    private async Task<bool> DeviceMatchesAsync(ClaimsPrincipal principal)
    {
        var claim = principal.Claims.FirstOrDefault(c => c.Type == DeviceIdClaimType)?.Value;
        if (string.IsNullOrWhiteSpace(claim))
        {
            return false;
        }

        if (!Guid.TryParse(claim, out var tokenDeviceId))
        {
            return false;
        }

        var localDeviceId = await deviceIdStore.GetOrCreateAsync();
        return tokenDeviceId == localDeviceId;
    }
}
