/*
 * Groups the settings for three external integrations with the search layout and the default
 * search provider. The validator always reports this domain as three items.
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

    /// <summary>
    /// These key, id and token strings are written as-is into the package's settings JSON. When the
    /// manifest's ContainsCredentials flag is set, the validator adds a warning and switches the
    /// integrations summary key.
    /// </summary>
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
