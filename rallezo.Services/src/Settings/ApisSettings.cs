/*
 * Holds string keys for external API settings, grouped by provider. Each provider group starts
 * with a Has key followed by its own option keys, and two more keys cover search layout and the
 * default search provider. Every value is the class name, a dot and the member name.
 */
namespace rallezo.Services.Settings;

public static class ApisSettings
{
    /// <summary>
    /// These are const, so at compile time their strings are copied into every assembly that uses
    /// them; changing a value means rebuilding those assemblies as well.
    /// </summary>
    public const string HasAv                                   = "ApisSettings.HasAv";
    public const string AvApiKey                                = "ApisSettings.AvApiKey";
    public const string AvEpicId                                = "ApisSettings.AvEpicId";
    public const string AvBaseUrl                               = "ApisSettings.AvBaseUrl";
    public const string AvDetailSeparators                      = "ApisSettings.AvDetailSeparators";
    public const string AvFallBackToMatchSectionByInstrumentName= "ApisSettings.AvFallBackToMatchSectionByInstrumentName";
    public const string HasDaniels                              = "ApisSettings.HasDaniels";
    public const string DanielsApiId                            = "ApisSettings.DanielsApiId";
    public const string DanielsApiToken                         = "ApisSettings.DanielsApiToken";
    public const string DanielsBaseUrl                          = "ApisSettings.DanielsBaseUrl";
    public const string HasZinfonia                             = "ApisSettings.HasZinfonia";
    public const string ZinfoniaKey                             = "ApisSettings.ZinfoniaKey";
    public const string SearchLayout                            = "ApisSettings.SearchLayout";
    public const string DefaultSearchProvider                   = "ApisSettings.DefaultSearchProvider";
}
