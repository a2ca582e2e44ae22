/*
 * Shapes the catalogue's JSON: a search request, and responses that share status fields and hold
 * either work summaries or work details with UIC lines. ZinfoniaUicLine gathers its numbered UIC
 * properties through extension data and yields them as parsed codes for the part-list reader.
 */
using System.Text.Json;

namespace rallezo.Services.Integrations;

public class ZinfoniaWorkSearch
{
    /// <summary>
    /// Being required, Token must be set in any object initializer, and System.Text.Json throws
    /// when reading JSON that lacks it.
    /// </summary>
    public required string Token { get; set; }

    public string? Composer { get; set; }

    public string? Title { get; set; }

    public int WorkID { get; set; }

    public int SearchType { get; set; } = 2;

    public string CountryCode { get; set; } = "GB";
}

public class ZinfoniaWorksBase
{
    public string? Message { get; set; }

    public string? IP { get; set; }

    public string? Host { get; set; }

    public int Status { get; set; }
}

public class ZinfoniaWorks : ZinfoniaWorksBase
{
    /// <summary>
    /// The empty default stands when a response has no Works property, so callers can enumerate
    /// without a null check.
    /// </summary>
    public ZinfoniaWork[] Works { get; set; } = [];
}

public class ZinfoniaWorkDetails : ZinfoniaWorksBase
{
    public ZinfoniaWorkDetail[] Works { get; set; } = [];
}

public class ZinfoniaWork
{
    public int WWorkID { get; set; }

    /// <summary>
    /// ComposersAll and WTitle are required, so deserializing a work without either throws.
    /// </summary>
    public required string ComposersAll { get; set; }

    public required string WTitle { get; set; }

    public string? WSubtitle { get; set; }

    public string? WAltTitle { get; set; }

    public string? WAltSubtitle { get; set; }

    public string? WEditor { get; set; }

    public string? WEditorType { get; set; }

    public string? PubName { get; set; }

    public string? WRating { get; set; }

    public string? WDescription { get; set; }

    public string? WDateComposed { get; set; }

    public int? WDuration { get; set; }
}

public class ZinfoniaWorkDetail : ZinfoniaWork
{
    public string? C1_CLastName { get; set; }

    public string? C1_CFirstName { get; set; }

    public ZinfoniaUicLine[]? UIC { get; set; }
}

/// <summary>
/// A single line of a work's UIC list. The UIC keys have no typed property, so they land in
/// Extra and EnumerateUics reads them there.
/// </summary>
public class ZinfoniaUicLine
{
    public string? Name { get; set; }

    public string OrderBy { get; set; } = "";

    public int Quantity { get; set; }

    public int Family { get; set; }

    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// The line's UIC values, ordered by the number after their "UIC" key. Values that are not
    /// decimal strings are skipped.
    /// </summary>
    public IEnumerable<ulong> EnumerateUics()
    {
        if (Extra is null)
        {
            yield break;
        }

        // Keys match "UIC" in any case and are ordered by the number after it, so "UIC2" precedes
        // "UIC10"; a key with no parseable number sorts last, and OrderBy keeps dictionary order
        // between equal keys.
        foreach (var kv in Extra
                     .Where(kv => kv.Key.StartsWith("UIC", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(kv => int.TryParse(kv.Key.AsSpan(3), out int n) ? n : int.MaxValue))
        {
            JsonElement v = kv.Value;
            if (v.ValueKind == JsonValueKind.String)
            {
                string? s = v.GetString();
                if (!string.IsNullOrWhiteSpace(s)
                    && UicBits.TryParseDecimal(s, out ulong u))
                {
                    yield return u;
                }
            }
        }
    }

    public ulong? TryGetPrimaryUic()
    {
        var first = EnumerateUics().FirstOrDefault();
        // A line with no usable code and a line whose first code is 0 both give null.
        return first != 0 ? first : null;
    }
}
