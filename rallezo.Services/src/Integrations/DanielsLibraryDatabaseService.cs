using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Integrations.Models;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.Integrations
{
    /// <summary>
    /// Library lookup against the remote orchestral catalogue; every request sends the API id and
    /// token read from settings.
    /// </summary>
    public class DanielsLibraryDatabaseService : ILibraryDatabaseService
    {
        private readonly ISettingsService _settingsService;
        private readonly IInstrumentationParsingService _instrumentParsingService;
        private readonly ISectionsService _sectionsService;
        
        public DanielsLibraryDatabaseService(
            ISettingsService settingsService, 
            IInstrumentationParsingService instrumentationParsingService, 
            ISectionsService sectionsService)
        {
            _settingsService = settingsService;
            _instrumentParsingService = instrumentationParsingService;
            _sectionsService = sectionsService;
            // The parser is initialised once here, so every GetWork call on this instance reuses
            // that state.
            _instrumentParsingService.Initialise();
        }
        
        public async Task<IEnumerable<SearchResultModel>> SearchLibrary(string composer, string title, LibrarySearchContext context, CancellationToken cancellationToken = default)
        {
            var searchResults = await FetchSearchResultsAsync(composer, title);
            // A null deserialisation result becomes an empty sequence rather than null, so callers
            // can enumerate without checking.
            return searchResults?.Select(dw => new SearchResultModel
            {
                Id = dw.Id,
                FullAuthorshipInfo = dw.Composer,
                Title = dw.Title
            }) ?? [];
        }

        /// <summary>
        /// Composer and title travel as request headers, not query parameters; the service reads
        /// the search terms from there.
        /// </summary>
        private async Task<DanielsWork[]> FetchSearchResultsAsync(string composer, string title)
        {
            // URL of the remote JSON data
            string baseUrl = await _settingsService.ReadSettingAsync<string>("ApisSettings.DanielsBaseUrl");
            string url = $"{baseUrl?.TrimEnd('/')}/v3/search";
            
            // Define the authorization
            string apiId = await _settingsService.ReadSettingAsync<string>("ApisSettings.DanielsApiId");
            string apiToken = await _settingsService.ReadSettingAsync<string>("ApisSettings.DanielsApiToken");
            
            // Create an HttpClient instance; header values go out as UTF-8, so a composer or title
            // with accented letters can be sent (ASCII values are the same bytes either way).
            using HttpClient client = new HttpClient(new SocketsHttpHandler { RequestHeaderEncodingSelector = (_, _) => Encoding.UTF8 });

            // Create a GET request with headers
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Accept", "application/json"); // Optional: Specify expected response type
            // If either setting is missing, Headers.Add receives a null value and the request is
            // not sent as intended.
            request.Headers.Add("userId", apiId); // API Key in headers
            request.Headers.Add("token", apiToken); // Authorization token
            request.Headers.Add("composer", composer);
            request.Headers.Add("work", title);

            // Send the request and get the response
            var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();

            // Deserialize the JSON response to C# objects
            var works = await response.Content.ReadFromJsonAsync<DanielsWork[]>(new JsonSerializerOptions{PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower});
            // May be null when the response body is JSON null; the status code is checked
            // before reading.
            return works;
        }
        
        public async Task<FoundWorkModel> GetWork(string id, LibrarySearchContext context)
        {
            var work = await FetchWorkDetail(id);
            // Normalises the formula before parsing: double spaces collapse to one, em dashes
            // become hyphens, and ", " becomes ".", so "2, 2  1—0" reads as "2.2 1-0".
            var instrumentationString = work.Formula.Replace("  ", " ").Replace('—', '-').Replace(", ", ".");
            // Parenthesised detail such as doublings is dropped so the parser only sees counts.
            instrumentationString = RemoveParenthesesContent(instrumentationString);
            // A fresh section list per call; BuildSectionsList fills this collection in place.
            var sections = _sectionsService.GetSections().ToObservableCollection();
            await _instrumentParsingService.BuildSectionsList(instrumentationString, sections);
            
            // Extract Title and Arranger
            var (title, arrangerName, orchestratorName) = ExtractTitleAndArrangerOrOrchestrator(work.Title);
            // Whitespace-only credits count as absent.
            var hasArranger = string.IsNullOrWhiteSpace(arrangerName) ? false : true;
            var hasOrchestrator = string.IsNullOrWhiteSpace(orchestratorName) ? false : true;
            var workModel = new WorkModel
            {
                Title = title,
                
                ComposerLastName = work.Composer.LastName,
                ComposerFirstName = work.Composer.FirstName,
                
                ArrangerLastName = arrangerName,
                
                OrchestratorLastName = orchestratorName,
                
                HasArranger = hasArranger ? Arranger.Yes : Arranger.No,
                HasOrchestrator = hasOrchestrator ? Orchestrator.Yes : Orchestrator.No,
            };

            return new FoundWorkModel(workModel, sections);
        }
        
        /// <summary>
        /// The pattern cannot nest, so "a (b (c) d)" leaves " d)" behind.
        /// </summary>
        private static string RemoveParenthesesContent(string input)
        {
            // Regex to match any content in parentheses
            string pattern = @"\([^)]*\)";

            // Replace matches with an empty string
            string result = Regex.Replace(input, pattern, string.Empty);

            return result;
        }
        
        private static (string Title, string Arranger, string Orchestrator) ExtractTitleAndArrangerOrOrchestrator(string input)
        {
            // Regex patterns
            string pattern = @"^(?<title>[^\(\)]*?)(?:\s*\(arr\.\s*(?<arranger>[^\)]+)\))?(?:\s*\(orch\.\s*(?<orchestrator>[^\)]+)\))?$";
            var match = Regex.Match(input, pattern);
            if (match.Success)
            {
                string title = match.Groups["title"].Value.Trim();
                string arranger = match.Groups["arranger"].Success ? match.Groups["arranger"].Value.Trim() : string.Empty;
                string orchestrator = match.Groups["orchestrator"].Success ? match.Groups["orchestrator"].Value.Trim() : string.Empty;

                return (title, arranger, orchestrator);
            }

            // On no match the whole title is kept, brackets included, with no credits.
            return (input.Trim(), string.Empty, string.Empty);
        }

        public async Task<DanielsWorkDetail> FetchWorkDetail(string id)
        {
            // URL of the remote JSON data
            string baseUrl = await _settingsService.ReadSettingAsync<string>("ApisSettings.DanielsBaseUrl");
            string url = $"{baseUrl?.TrimEnd('/')}/v3/fetch";
            
            // Define the authorization
            string apiId = await _settingsService.ReadSettingAsync<string>("ApisSettings.DanielsApiId");
            string apiToken = await _settingsService.ReadSettingAsync<string>("ApisSettings.DanielsApiToken");
            
            // Create an HttpClient instance
            using HttpClient client = new HttpClient();

            // Create a GET request with headers
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Add("Accept", "application/json"); // Optional: Specify expected response type
            request.Headers.Add("userId", apiId); // API Key in headers
            request.Headers.Add("token", apiToken); // Authorization token
            // The work id also goes in the "work" header, the same header that carries the title
            // in a search.
            request.Headers.Add("work", id);

            // Send the request and get the response
            var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();

            // Deserialize the JSON response to C# objects
            return await response.Content.ReadFromJsonAsync<DanielsWorkDetail>(new JsonSerializerOptions{PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower});
        }
    }
}
