/*
 * Searches the external sheet-music catalogue and loads one work's details through the app's own
 * API. Both paths serialise a search object into a GET request that carries a bearer token, and
 * send it on one shared HttpClient. Search results are ranked by rating. A work lookup decodes the
 * first returned work's UIC part list into the ensemble's instrumentation and splits its editor
 * into arranger and orchestrator names. GetWork expects the Id that search results carry.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using rallezo.Domain.Entities;
using rallezo.Services.Auth;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.Integrations.Models;
using rallezo.Services.Results;
using rallezo.Services.Settings;
using rallezo.Services.Settings.Models;
using Microsoft.Extensions.Options;

namespace rallezo.Services.Integrations;

/// <summary>
/// For when you need bits from Zinfonia's API.
/// </summary>
public class ZinfoniaLibraryDatabaseService(ISettingsService settingsService, ISectionsService sectionsService, IInstrumentsService instrumentsService, IAuthService authService, IOptions<AppSettings> apiSettings) : ILibraryDatabaseService
{
    /// <summary>
    /// Static, so all instances share one client and its 30-second timeout.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    private record Contributor(string FirstName, string LastName);

    private readonly AppSettings _apiSettings = apiSettings.Value;

    public async Task<IEnumerable<SearchResultModel>> SearchLibrary(string composer, string title,
        LibrarySearchContext context, CancellationToken cancellationToken = default)
    {
        var zinfoniaWorks = await FetchSearchResultsAsync(composer, title, cancellationToken);

        // A null rating counts as 0, and ratings are divided by 20 for display, so "90" becomes
        // 4.5. A null fetch result becomes an empty array rather than null.
        return zinfoniaWorks?.OrderByDescending(w => int.Parse(w.WRating ?? "0")).Select(zw => new SearchResultModel { Id = zw.WWorkID.ToString(), FullAuthorshipInfo = zw.ComposersAll, Title = zw.WTitle, Publisher = zw.PubName, SubTitle = zw.WSubtitle, Rating = int.Parse(zw.WRating ?? "0") / 20.0d, Editor = zw.WEditor, Description = zw.WDescription, Year = zw.WDateComposed, Duration = $"{(zw.WDuration)}\"", WorkLink = $"https://www.zinfonia.com/?page=search&id={zw.WWorkID}"})
            ?? Array.Empty<SearchResultModel>();
    }

    private async Task<ZinfoniaWork[]?> FetchSearchResultsAsync(string composer, string title, CancellationToken cancellationToken)
    {
        var zinfoniaKey = await settingsService.ReadSettingAsync<string?>("ApisSettings.ZinfoniaKey");

        var search = new ZinfoniaWorkSearch
        {
            Composer = composer
            , Title = title
            , Token = zinfoniaKey
            , CountryCode = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName
        };

        using var request = await CreateRequestAsync(search);
        // With no access token, no request is sent, and SearchLibrary ends up returning no
        // results.
        if (request == null)
            return null;

        using var response = await Client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The body is read with the shared options, so property names must match the JSON exactly.
        var works = await response.Content.ReadFromJsonAsync<ZinfoniaWorks?>(_options, cancellationToken);
        return works?.Works;
    }

    /// <summary>
    /// Returns a name only when the numeric editor type, read as EditorTypes flags, includes the
    /// requested flag. "Jane Doe" gives Jane and Doe, and a single word leaves the last name empty.
    /// </summary>
    private Contributor? ExtractContributor(string editorType, string editor, EditorTypes flag)
    {
        if (editorType == null || editor == null)
            return null;

        var eType = (EditorTypes)int.Parse(editorType);
        if (!eType.HasFlag(flag))
            return null;

        var name = editor.Split(" ");
        string firstName = name[0];
        string lastName = name.Length > 1 ? string.Join(" ", name.Skip(1)) : "";
        return new(firstName, lastName);
    }

    /// <summary>
    /// Looks up a work via Zinfonia and returns a WorkModel & Instrumentation as found by the LibraryInstrumentationMapper for the SearchContext.
    /// </summary>
    public async Task<FoundWorkModel> GetWork(string Id, LibrarySearchContext context)
    {
        var zinfoniaKey = await settingsService.ReadSettingAsync<string?>("ApisSettings.ZinfoniaKey");
        var search = new ZinfoniaWorkSearch
        {
            WorkID = int.Parse(Id)
            , Token = zinfoniaKey
            , SearchType = 20
            , CountryCode = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName
        };

        // Searching returns nothing when there is no token, but here it is an error, because a
        // FoundWorkModel must be returned.
        using var request = await CreateRequestAsync(search) ?? throw new InvalidOperationException("Could not sign in to Zinfonia.");
        using var response = await Client.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        return await ReadWorkAsync(json, context);
    }

    public async Task<FoundWorkModel> ReadWorkAsync(string json, LibrarySearchContext context)
    {
        // Only the first work in the response is used, and an empty list is an error.
        var zWork = JsonSerializer.Deserialize<ZinfoniaWorkDetails?>(json, _options)?.Works.FirstOrDefault();
        if (zWork is null)
        {
            throw new InvalidOperationException("Zinfonia returned no work.");
        }
        // A mapper is built on each call for the context's ensemble, with the slash doubling style
        // and an empty array as its last argument.
        LibraryInstrumentationMapper mapper = await LibraryInstrumentationMapper.CreateAsync(sectionsService, instrumentsService, context.EnsembleId, new DanielsSlashDoublingStyle(),Array.Empty<string>(), false);
        var instrumentsAndSections = await instrumentsService.LoadInstrumentsAsync();

        // The UIC part list is decoded against the loaded instruments and sections, then mapped to
        // the ensemble's instrumentation.
        var mapped = mapper.Map(ZinfoniaPartList.Read(zWork.UIC, instrumentsAndSections));

        // Arranger and orchestrator both come from the same editor name, so a work can have both
        // when its editor type carries both flags.
        var arranger = ExtractContributor(zWork.WEditorType, zWork.WEditor, EditorTypes.Arranger);
        Arranger hasArranger = (arranger == null ? Arranger.No : Arranger.Yes);
        var orchestrator = ExtractContributor(zWork.WEditorType, zWork.WEditor, EditorTypes.Orchestrator);
        Orchestrator hasOrchestrator = (orchestrator == null ? Orchestrator.No : Orchestrator.Yes);
        var workModel = new WorkModel()
        {
            // StandardFields
            Title = zWork.WTitle ?? ""
            , Edition = zWork.PubName ?? ""

            , ComposerLastName = zWork.C1_CLastName ?? ""
            , ComposerFirstName = zWork.C1_CFirstName ?? ""

            // Arranger
            , HasArranger = hasArranger
            , HasOrchestrator = hasOrchestrator
            , ArrangerFirstName = arranger?.FirstName ?? ""
            , ArrangerLastName = arranger?.LastName ?? ""

            // Orchestrator
            , OrchestratorFirstName = orchestrator?.FirstName ?? ""
            , OrchestratorLastName = orchestrator?.LastName ?? ""
        };

        return new FoundWorkModel(workModel, mapped);
    }
    /// <summary>
    /// Returns null when the auth service fails or gives a blank token, before any request is
    /// built.
    /// </summary>
    private async Task<HttpRequestMessage?> CreateRequestAsync(ZinfoniaWorkSearch search)
    {
        var searchJson = JsonSerializer.Serialize(search, _options);
        // The whole search is URL-escaped into a single json query parameter on the app's own API
        // base URL.
        string url = $"{_apiSettings.ApiBaseUrl}/api/search_zinfonia?json={Uri.EscapeDataString(searchJson)}";
        var accessTokenResult = await authService.GetAccessTokenWithMicrosoftAsync();
        if (accessTokenResult.IsFailure || string.IsNullOrWhiteSpace(accessTokenResult.Data))
        {
            return null;
        }

        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Accept", "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenResult.Data);
        return request;
    }

    private readonly JsonSerializerOptions _options = new()
    {
        // WorkID and WScoreID are proper caps in the json we wrote to Json. So dont change the name policy.
        PropertyNamingPolicy = null
    };
}
