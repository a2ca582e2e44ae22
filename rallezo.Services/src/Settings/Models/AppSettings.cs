using rallezo.Domain;

namespace rallezo.Services.Settings.Models;

public class AppSettings
{
    /// <summary>
    /// Bound from the AppSettings section; a value the configuration leaves out stays empty.
    /// </summary>
    public string ApiBaseUrl { get; set; } = "";
    public string CheckoutBaseUrl { get; set; } = "";

    /// <summary>
    /// Empties each address that is missing or not an absolute http(s) address and returns its
    /// name. No address is built in, so an emptied one stays unset until the configuration names
    /// one.
    /// </summary>
    public IEnumerable<string> UseDefaultsWhereMissing()
    {
        var replaced = new List<string>();
        if (!IsWebAddress(ApiBaseUrl))
        {
            ApiBaseUrl = "";
            replaced.Add(nameof(ApiBaseUrl));
        }

        if (!IsWebAddress(CheckoutBaseUrl))
        {
            CheckoutBaseUrl = "";
            replaced.Add(nameof(CheckoutBaseUrl));
        }

        return replaced;
    }

    private static bool IsWebAddress(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
