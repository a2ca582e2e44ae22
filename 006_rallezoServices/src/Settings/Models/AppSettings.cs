using rallezo.Domain;

namespace rallezo.Services.Settings.Models;

public class AppSettings
{
    /// <summary>
    /// Both values are required, so creating an instance must set them.
    /// </summary>
    public required string ApiBaseUrl { get; set; }
    public required string CheckoutBaseUrl { get; set; }
}
