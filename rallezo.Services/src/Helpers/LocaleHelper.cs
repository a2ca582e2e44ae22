/*
 * Reads the two-letter region code and ISO currency symbol of the current region as a pair.
 */
using System.Globalization;

namespace rallezo.Services.Helpers;

/// <summary>
/// Country and currency of the current region
/// </summary>
public static class LocaleHelper
{
    /// <summary>
    /// The two-letter country code and the ISO currency symbol of the current region, e.g. ("US", "USD")
    /// </summary>
    /// <returns>Format: (Country, Currency)</returns>
    public static (string country, string? currency) GetCountryAndCurrency()
    {
        // Both values come from the same RegionInfo, so they always describe one region.
        var region = RegionInfo.CurrentRegion;
        return (region.TwoLetterISORegionName, region.ISOCurrencySymbol);
    }
}
