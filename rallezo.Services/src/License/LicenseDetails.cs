/*
 * Turns a licence token into display details. It decodes the token's "entitlements" claim as a
 * JSON list and keeps one entitlement, open-ended first and then the latest end date. The offline
 * limit and kept-copy flag come from the caller. A token that can't be read yields details with no
 * product, not trial and no end date.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace rallezo.Services.License;

public sealed record LicenseDetails(
    string ProductSku,
    bool IsTrial,
    DateTime? PeriodEndsUtc,
    DateTime WorksOfflineUntilUtc,
    bool IsKeptCopy)
{
    /// <summary>
    /// A product code containing "annual" wins even if it also contains "monthly". For example,
    /// "pro-monthly" gives Monthly, and any other code gives null.
    /// </summary>
    public LicensePeriod? Period =>
        ProductSku is null
            ? null
            : ProductSku.Contains("annual", StringComparison.OrdinalIgnoreCase)
                ? LicensePeriod.Annual
                : ProductSku.Contains("monthly", StringComparison.OrdinalIgnoreCase)
                    ? LicensePeriod.Monthly
                    : null;

    public static LicenseDetails FromToken(string token, DateTime worksOfflineUntilUtc, bool isKeptCopy)
    {
        Entitlement? entitlement = null;
        
        try
        {
            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            
            // ReadJwtToken only decodes the token and does not check it. Only the first
            // "entitlements" claim is used.
            var entitlementsJson = tokenHandler.ReadJwtToken(token)
                .Claims.FirstOrDefault(c => c.Type == "entitlements")?.Value;

            var entitlements = entitlementsJson != null
                ? System.Text.Json.JsonSerializer.Deserialize<List<Entitlement>>(entitlementsJson, System.Text.Json.JsonSerializerOptions.Web) ?? new List<Entitlement>()
                : new List<Entitlement>();

            // Descending on !HasValue puts undated entitlements first. Dated ones follow, latest
            // first. For example, ends of 1 March, none and 5 May pick the undated one.
            entitlement = entitlements.OrderByDescending(e => !e.ValidToUtc.HasValue).ThenByDescending(e => e.ValidToUtc).FirstOrDefault();
        }
        catch (Exception ex) when (ex is ArgumentException or System.Text.Json.JsonException or FormatException or Microsoft.IdentityModel.Tokens.SecurityTokenException)
        {
        }
        
        // If parsing threw one of the caught exception types, entitlement stays null here and
        // every field gets its fallback.
        var details = new LicenseDetails(
            ProductSku: entitlement?.ProductSku,
            IsTrial: entitlement?.IsTrial ?? false,
            PeriodEndsUtc: entitlement?.ValidToUtc,
            WorksOfflineUntilUtc: worksOfflineUntilUtc,
            IsKeptCopy: isKeptCopy);
        
        return details;
    }

    private sealed record Entitlement(string ProductSku, bool IsTrial, DateTime? ValidToUtc);
}
