/*
 * Carries the integration settings of a bundle: three required provider records with enable flags
 * and plain-string keys, Ids or tokens, plus the search layout and the default search provider.
 * The validator treats this area as three items and relies on the manifest's credentials flag
 * rather than reading these strings.
 */
using rallezo.Services.Integrations;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class IntegrationSettingsDto
{
    public required ArtsVisionSettingsDto ArtsVision { get; init; }
    public required DanielsSettingsDto Daniels { get; init; }
    public required ZinfoniaSettingsDto Zinfonia { get; init; }
    public required SearchLayout SearchLayout { get; init; }
    public required LibraryDatabaseType DefaultSearchProvider { get; init; }
}

public sealed class ArtsVisionSettingsDto
{
    public required bool Enabled { get; init; }
    public required string ApiKey { get; init; }
    public required string EpicId { get; init; }
    public required string BaseUrl { get; init; }
    public required IReadOnlyList<string> DetailSeparators { get; init; }
    public required bool FallBackToMatchSectionByInstrumentName { get; init; }
}

public sealed class DanielsSettingsDto
{
    public required bool Enabled { get; init; }
    public required string ApiId { get; init; }
    public required string ApiToken { get; init; }
}

public sealed class ZinfoniaSettingsDto
{
    public required bool Enabled { get; init; }
    public required string Key { get; init; }
}
