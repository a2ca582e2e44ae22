/*
 * Queries the external library API by composer and title and turns its JSON reply into search
 * results. SearchLibrary reads the API key, id and base URL from settings to build a GET query,
 * fetches it over one static HttpClient with a 30-second timeout, and passes the text to
 * ReadResultsAsync. That method deserialises the text into the Rootobject, Data, Work and
 * AvInstrumentation classes. It then builds one LibraryInstrumentationMapper per call from settings
 * and the context's ensemble, and turns each work's instrument lines and authorship into a
 * SearchResultModel. ReadResultsAsync is public, so it can also be given JSON text directly.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Integrations.Models;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace rallezo.Services.Integrations
{
    /// <summary>
    /// Settings are read again on every search, so changed settings apply to the next call without
    /// recreating the service.
    /// </summary>
    public class AvLibraryDatabaseService : ILibraryDatabaseService
    {
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Both are only forwarded to LibraryInstrumentationMapper.CreateAsync on each
        /// ReadResultsAsync call.
        /// </summary>
        private readonly ISectionsService _sectionsService;
        private readonly IInstrumentsService _instrumentsService;

        // One HttpClient should be shared – reuse a static instance.
        private static readonly HttpClient Client = new()
        {
            Timeout = TimeSpan.FromSeconds(30) // default 100 s is too long for the UI
        };

        // Serializer options – the API returns numbers as strings-> allow that conversion
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };
        private string _name;

        public AvLibraryDatabaseService(
            ISettingsService settingsService,
            ISectionsService sectionsService, IInstrumentsService instrumentsService)
        {
            _name = "ArtsVision";
            _settingsService = settingsService;
            _sectionsService = sectionsService;
            _instrumentsService = instrumentsService;
        }

        public string Name { get => _name; set => _name = value; }
        private async Task<string> BuildUrl(string composer, string title)
        {
            StringBuilder output = new StringBuilder();
            var apiKey = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvApiKey");
            var epicId = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvEpicId");
            var baseUrl = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvBaseUrl");
            output.Append(baseUrl?.TrimEnd('/'));
            output.Append("/api/getdata/?apikey=");
            output.Append(Uri.EscapeDataString(apiKey ?? ""));
            output.Append("&epicId=");
            output.Append(Uri.EscapeDataString(epicId ?? ""));
            output.Append("&Composer=");
            output.Append(Uri.EscapeDataString(composer ?? ""));
            output.Append("&Title=");
            output.Append(Uri.EscapeDataString(title ?? ""));
            return output.ToString();
        }
        /// <summary>
        /// GetStringAsync throws HttpRequestException for a non-success status as well as network
        /// failures, and the 30-second client timeout surfaces as TaskCanceledException; none of
        /// these are caught, so they reach the caller of SearchLibrary.
        /// </summary>
        private static Task<string> FetchUrlAsync(string url, CancellationToken cancellationToken)
        {
            return Client.GetStringAsync(url, cancellationToken);
        }

        /// <summary>
        /// Returns null for the JSON literal null and throws JsonException for malformed text;
        /// AllowReadingFromString lets a quoted number such as "Id":"42" fill an int property.
        /// </summary>
        private static Rootobject DeserialiseJson(string input)
        {
            return JsonSerializer.Deserialize<Rootobject>(input, JsonOptions);
        }

        /// <summary>
        /// Performs the whole workflow: build URL → fetch → deserialize → map.
        /// </summary>
        /// <param name="composer">Composer search term.</param>
        /// <param name="title">Work title search term.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>All works that appear in the response.</returns>
        /// <exception cref="HttpRequestException">
        ///   Thrown on network problems (connection timeout, DNS failure, …).
        /// </exception>
        /// <exception cref="JsonException">
        ///   Thrown if the JSON payload cannot be parsed.
        /// </exception>
        public async Task<IEnumerable<SearchResultModel>> SearchLibrary(string composer, string title, LibrarySearchContext context, CancellationToken cancellationToken = default)
        {
            // 1️⃣ Build the request URL
            string url = await BuildUrl(composer, title);

            // 3️⃣ Execute the request
            string json = await FetchUrlAsync(url, cancellationToken);

            // 5️⃣ Deserialize + map
            return await ReadResultsAsync(json, context);
        }

        /// <summary>
        /// Reads a JSON response into <see cref="SearchResultModel"/> objects.
        /// Returns an empty list if the response contains no works.
        /// </summary>
        public async Task<IReadOnlyList<SearchResultModel>> ReadResultsAsync(string json, LibrarySearchContext context)
        {
            // The null-conditional chain treats a null root, a missing Data object and a missing
            // Works array alike, returning the empty array before any mapper settings are read.
            Rootobject root = DeserialiseJson(json);
            if (root?.Data?.Works == null)
            {
                // No data – return an empty enumeration
                return Array.Empty<SearchResultModel>();
            }

            // 1️⃣ Create the mapper **once** per call.
            var doublingStyle = context.DoublingStyle;
            // A missing separators setting becomes an empty list, so the mapper never receives
            // null.
            var aliases = await _settingsService.ReadSettingAsync<string[]>("ApisSettings.AvDetailSeparators");
            IReadOnlyList<string> separators = aliases ?? Array.Empty<string>();
            bool useGroup = await _settingsService.ReadSettingAsync<bool>("ApisSettings.AvFallBackToMatchSectionByInstrumentName");
            // Awaited once here and reused by every work below, since the Select lambda is not
            // async and cannot await CreateAsync itself.
            var mapper = await LibraryInstrumentationMapper.CreateAsync(_sectionsService, _instrumentsService, context.EnsembleId, doublingStyle, separators, useGroup);
            // 2️⃣ Map each work -> SearchResultModel
            return [.. root.Data.Works.Select(w =>
            {
                // A work without an instrumentation array maps as an empty sequence; a null Number
                // passes through as a null Count, not zero.
                var instrumentation = mapper.Map(
                    (w.Instrumentation ?? [])
                        .Select(i => new LibraryEntry(
                            Name: i.Name,
                            Number: i.Number,
                            Detail: i.Detail
                        )));
                // Id is formatted from the int, so a work with no id in the JSON gives "0"; the
                // raw composer string is stored unchanged, while GetWorkModel passes it to
                // WorkModel.SetComposer.
                return new SearchResultModel
                {
                    Id = w.Id.ToString(),
                    FullAuthorshipInfo = w.Composer,  // Will be refined by caller using hints
                    Title = w.Title,
                    FoundWorkModel = new FoundWorkModel(GetWorkModel(w), instrumentation)
                };
            })];
        }

        /// <summary>
        /// Search results already carry their work, so a single work is never fetched.
        /// </summary>
        public Task<FoundWorkModel> GetWork(string Id, LibrarySearchContext context)
        {
            throw new NotSupportedException("Fetching a single work is not supported.");
        }

        /// <summary>
        /// A null title becomes an empty string; composer and arranger reach the WorkModel setters
        /// as they are, including null.
        /// </summary>
        private WorkModel GetWorkModel(Work work)
        {
            WorkModel output = new WorkModel { Title = work.Title ?? "" };
            output.SetComposer(work?.Composer);
            output.SetArrangerAndOrchestrator(work?.Arranger);
            return output;
        }
    }
    /// <summary>
    /// These classes mirror the reply's JSON; names match case-insensitively through JsonOptions,
    /// and properties absent from the reply keep their defaults.
    /// </summary>
    [Serializable]
    public class Rootobject
    {
        public int Status
        {
            get; set;
        }
        public Data Data
        {
            get; set;
        }
    }

    [Serializable]
    public class Data
    {
        public Work[] Works
        {
            get; set;
        }
    }

    [Serializable]
    public class Work : ReactiveUI.ReactiveObject
    {
        public AvInstrumentation[] Instrumentation
        {
            get; set;
        }
        public int Id
        {
            get; set;
        }
        public string Title
        {
            get; set;
        }
        public string Composer
        {
            get; set;
        }
        public string Arranger
        {
            get; set;
        }

        public string Strings
        {
            get; set;
        }
    }

    /// <summary>
    /// Name defaults to an empty string when absent, but an explicit JSON null still sets it to
    /// null; Number is nullable, so a missing count stays null instead of 0.
    /// </summary>
    [Serializable]
    public class AvInstrumentation
    {
        public string Name { get; set; } = string.Empty;
        public int? Number
        {
            get; set;
        }
        public string Detail
        {
            get; set;
        }
        public int Work_Id
        {
            get; set;
        }
    }
}
