/*
 * Turns results from a remote music library into search hits and, for one chosen work, into a
 * WorkModel plus player counts and doubling strings for each orchestra section. Searching and
 * fetching follow the same path: a query object is serialized to JSON and put in the query string
 * of the configured API base URL, a Microsoft bearer token is attached, and the reply is
 * deserialized; if getting the token fails, the result is null. GetWork fetches the details, reads
 * the section list, and hands both to PopulateSectionsFromUicAsync. That method maps each UIC
 * entry to a loaded instrument (with alias ids), expands entries into player parts, groups the
 * parts by section, fills in missing anchor chair numbers, and writes the results into the
 * matching SectionModel objects. The arranger and orchestrator come from the editor name and its
 * editor-type flags.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Integrations.Models;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Auth;
using rallezo.Services.Results;
using rallezo.Services.Settings;
using rallezo.Services.Settings.Models;
using Microsoft.Extensions.Options;

namespace rallezo.Services.Integrations;

/// <summary>
/// Holds no per-work state: the only mutable instance field is the alias dictionary, and each call
/// works on its own local collections.
/// </summary>
public class ZinfoniaLibraryDatabaseService : ILibraryDatabaseService
{
    private readonly ISettingsService _settingsService;
    private readonly ISectionsService _sectionsService;
    private readonly IInstrumentsService _instrumentsService;
    private readonly IAuthService _authService;
    private readonly AppSettings _apiSettings;
    /// <summary>
    /// A null naming policy keeps property names exactly as declared, both when writing the query
    /// JSON and when reading replies.
    /// </summary>
    private readonly JsonSerializerOptions _options = new JsonSerializerOptions
    {
        PropertyNamingPolicy = null
    };
    /// <summary>
    /// Each key is an alias UIC instrument id and its value the id whose InstrumentModel the alias
    /// borrows. PopulateSectionsFromUicAsync adds such an entry only when the target is loaded and
    /// the alias is not.
    /// </summary>
    private Dictionary<int, int> EquivalentUicIds = new Dictionary<int, int>()
    {
        // Piccolo == Flute
        { 262171, 393243 },
        // C Trumpet == Trumpet
        { 393252, 131164 },
        // Bass Trumpet == Trumpet
        { 524324, 131164 },
        // English Horn == Oboe
        { 786468, 131108 },
        // Heckelphone == Bassoon
        { 1441828, 131108 },
        // Contrabassoon == Bassoon
        { 1835044, 131108 },
        // Soprano Clarinet == Clarinet
        { 917540, 131108 },
        // Bass Clarinet == Clarinet
        { 1572900, 131108 },
        // Eb Clarinet == Clarinet
        { 655396, 131108 },
        // Bass Horn == Horn
        { 524309, 655381 },
        // Contrabass Horn == Horn
        { 18874389, 655381 }
    };

    public ZinfoniaLibraryDatabaseService(ISettingsService settingsService, ISectionsService sectionsService, 
        IInstrumentsService instrumentsService, IAuthService authService, IOptions<AppSettings> apiSettings)
    {
        _settingsService = settingsService;
        _sectionsService = sectionsService;
        _instrumentsService = instrumentsService;
        _authService = authService;
        // Reads the options value once, so later changes to AppSettings do not affect this
        // instance.
        _apiSettings = apiSettings.Value;
        
    }
    /// <summary>
    /// Returns an empty array rather than null when the fetch yields nothing, for example when the
    /// token lookup fails.
    /// </summary>
    public async Task<IEnumerable<SearchResultModel>> SearchLibrary(string composer, string title)
    {
        var zinfoniaWorks = await FetchSearchResultsAsync(composer, title);
        // A null rating counts as 0, while a non-numeric rating makes int.Parse throw. The
        // displayed rating is the raw value divided by 20.0, so "80" gives 4.0, and the sort uses
        // the raw integer.
        return zinfoniaWorks?
            .OrderByDescending(w => int.Parse(w.WRating ?? "0"))
            .Select(zw => new SearchResultModel
            {
                Id = zw.WWorkID.ToString(),
                FullAuthorshipInfo = zw.ComposersAll,
                Title = zw.WTitle,
                Publisher = zw.PubName,
                SubTitle = zw.WSubtitle,
                Rating = int.Parse(zw.WRating ?? "0")/20.0,
                Editor = zw.WEditor,
                Description = zw.WDescription,
                Year = zw.WDateComposed,
                Duration = $"{zw.WDuration}\"",
                WorkLink = $"https://www.zinfonia.com/?page=search&id={zw.WWorkID}"
            }) ?? Array.Empty<SearchResultModel>();
    }

    /// <summary>
    /// Sends composer and title together with the key from settings and the two-letter code of the
    /// current region. It returns null only when no access token could be obtained.
    /// </summary>
    private async Task<ZinfoniaWork[]?> FetchSearchResultsAsync(string composer, string title)
    {
        var zinfoniaKey = await _settingsService.ReadSettingAsync<string>("ApisSettings.ZinfoniaKey");
    
        var search = new ZinfoniaWorkSearch()
        {
            Composer = composer,
            Title = title,
            Token = zinfoniaKey,
            CountryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName
        };
    
        // The whole query travels as one escaped JSON value in the json parameter, not as separate
        // query fields.
        var searchJson = System.Text.Json.JsonSerializer.Serialize(search, _options);
        var escapedSearchJson = Uri.EscapeDataString(searchJson);
        var url = _apiSettings.ApiBaseUrl + "/api/search_zinfonia?json=" + escapedSearchJson;
        var uri = new Uri(url);

        // Without a token the method stops before any HTTP request is made.
        var accessTokenResult = await _authService.GetAccessTokenWithMicrosoftAsync();
        if (accessTokenResult.IsFailure) return null;
        // A new HttpClient is created for each call and disposed when the method returns.
        using var client = new HttpClient();
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Accept", "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenResult.Data);
    
        var response = await client.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var responseString = await response.Content.ReadAsStringAsync();
        // An error status throws before the body is read. A non-JSON body still makes this call
        // throw.
        var works = await response.Content.ReadFromJsonAsync<ZinfoniaWorks>(_options);
        // Returns the Works array unchanged, in server order; SearchLibrary does the sorting.
        return works?.Works;
    }

    /// <summary>
    /// Returns a contributor only when the editor-type flags include the requested flag. Since
    /// arranger and orchestrator read the same editor name, a type that carries both flags yields
    /// the same person for both roles.
    /// </summary>
    private Contributor? ExtractContributor(string? editorType, string? editor, EditorTypes flag)
    {
        if (editorType is null || editor is null)
        {
            return null;
        }
        // The first word is the first name and the rest the last name. "Anna Maria Smith" gives
        // first name Anna and last name Maria Smith, and a single word gives an empty last name.
        var editorSplit = editor.Split(" ");
        var firstName = editorSplit[0];
        var lastName = editorSplit.Length > 1 ? string.Join(" ", editorSplit.Skip(1)) : "";
        // int.Parse throws on a non-numeric editor type. The parsed value is treated as a bit set,
        // so HasFlag tests just the one bit.
        var editorTypeInt = (EditorTypes)int.Parse(editorType);
        return editorTypeInt.HasFlag(flag) ? new Contributor(firstName, lastName) : null;
    }

    private record Contributor(string FirstName, string LastName);

    /// <summary>
    /// If the detail fetch returns null, the sections stay as the sections service gave them, there
    /// is no arranger or orchestrator, and every text field of the model is an empty string.
    /// </summary>
    public async Task<FoundWorkModel> GetWork(string Id)
    {
        var work = await FetchWorkDetailAsync(Id);
        // The sections are copied into an observable collection, and PopulateSectionsFromUicAsync
        // then changes the SectionModel objects inside it in place.
        var sections = _sectionsService.GetSections().ToObservableCollection();
        await PopulateSectionsFromUicAsync(work, sections);
        var arranger = ExtractContributor(work?.WEditorType, work?.WEditor, EditorTypes.Arranger);
        var hasArranger = (arranger is null) ? Arranger.None : Arranger.Present;
        var orchestrator = ExtractContributor(work?.WEditorType, work?.WEditor, EditorTypes.Orchestrator);
        var hasOrchestrator = (orchestrator is null) ? Orchestrator.None : Orchestrator.Present;
        
        var workModel = new WorkModel()
        {
            Title = work?.WTitle ?? "",
            Edition = work?.PubName ?? "",

            ComposerLastName = work?.C1_CLastName ?? "",
            ComposerFirstName = work?.C1_CFirstName ?? "",

            HasArranger = hasArranger,
            HasOrchestrator = hasOrchestrator,
            ArrangerFirstName = arranger?.FirstName ?? "",
            ArrangerLastName = arranger?.LastName ?? "",

            OrchestratorFirstName = orchestrator?.FirstName ?? "",
            OrchestratorLastName = orchestrator?.LastName ?? ""
        };

        return new FoundWorkModel(workModel, sections);
    }

    /// <summary>
    /// Builds a detail query (WorkID plus SearchType 20) instead of composer and title. int.Parse
    /// throws if the id is not numeric.
    /// </summary>
    public async Task<ZinfoniaWorkDetail?> FetchWorkDetailAsync(string id)
    {
        var zinfoniaKey = await _settingsService.ReadSettingAsync<string>("ApisSettings.ZinfoniaKey");
    
        var search = new ZinfoniaWorkSearch()
        {
            WorkID = int.Parse(id),
            Token = zinfoniaKey,
            SearchType = 20,
            CountryCode = RegionInfo.CurrentRegion.TwoLetterISORegionName
        };
    
        var searchJson = System.Text.Json.JsonSerializer.Serialize(search, _options);
        var escapedSearchJson = Uri.EscapeDataString(searchJson);
        var url = _apiSettings.ApiBaseUrl + "/api/search_zinfonia?json=" + escapedSearchJson;
        var uri = new Uri(url);
        var accessTokenResult = await _authService.GetAccessTokenWithMicrosoftAsync();
        if (accessTokenResult.IsFailure) return null;
        using var client = new HttpClient();
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Accept", "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessTokenResult.Data);
    
        var response = await client.SendAsync(request);
        var work = await response.Content.ReadFromJsonAsync<ZinfoniaWorkDetails>(_options);
        // Only the first work in the reply is returned.
        return work?.Works[0];
    }

    /// <summary>
    /// Does nothing for a null work. Sections that get no player part keep the values they came in
    /// with; sections that do get parts have their count and doublings rebuilt.
    /// </summary>
    public async Task PopulateSectionsFromUicAsync(
        ZinfoniaWorkDetail? work,
        ObservableCollection<SectionModel> sections)
    {
        if (work is null) return;

        // 1) Resolve UicInstrumentId -> InstrumentModel via settings instruments.
        var allInstruments = await _instrumentsService.LoadInstrumentsAsync();
        // Keyed by the instrument's UIC id, so two loaded instruments with the same UIC make
        // ToDictionary throw.
        var instrumentsByUicInstrumentId = allInstruments
            .ToDictionary(i => i.UIC, i => i);

        //  - Check if uic has an equivalent instrument that is already in our list (i.e. if uic instrument not found, may find equivalent UicInstrumentId in UicInstrumentIdStealDisplayOrderFrom) 
        foreach (var (uicInstrumentId, uicInstrumentIdStealDisplayOrderFrom) in EquivalentUicIds)
        {
            // An alias that is already a loaded instrument keeps its own model. The alias is added
            // only when the instrument it borrows from is loaded.
            if (instrumentsByUicInstrumentId.ContainsKey(uicInstrumentIdStealDisplayOrderFrom) &&
                !instrumentsByUicInstrumentId.ContainsKey(uicInstrumentId))
            {
                var instrument = instrumentsByUicInstrumentId[uicInstrumentIdStealDisplayOrderFrom];
                instrumentsByUicInstrumentId[uicInstrumentId] = instrument;
            }
        }

        // Falls back to "en" when the language setting is null; CultureInfo throws for a name it
        // does not know.
        var currentCultureString = await _settingsService.ReadSettingAsync<string>("LocalisationSettings.Language") ?? "en";
        var currentCulture = new CultureInfo(currentCultureString);

        //  - Resolve the anchor instrument of each section to its UicInstrumentId.
        var anchorUicInstrumentIdBySection = new Dictionary<Guid, int>();
        // Sections whose anchor Guid matches no loaded instrument get no entry here, so they skip
        // the anchor swap and chair allocation later.
        foreach (var (anchorSectionId, anchorInstrumentId) in anchorInstrumentIdBySection)
        {
            var anchorEntity = allInstruments.FirstOrDefault(i => i.Id == anchorInstrumentId);
            if (anchorEntity is not null)
            {
                anchorUicInstrumentIdBySection[anchorSectionId] = anchorEntity.UIC;
            }
        }

        //  - For each UIC line, expand all players (fill-in using UIC quantity).

        // 2) Group parsed lines by section (so we can compute counts per section first).
        var linesBySection = new Dictionary<Guid, List<ParsedPlayerPart>>();

        foreach (var line in work.UIC)
        {
            // Skip non-physical entries immediately (e.g. no-instrument markers).
            if (line.Family == 1) continue;

            // Parts come back in UIC order, and the grouping below keeps that order within each
            // section.
            var parts = ExpandPlayersFromLine(line, instrumentsByUicInstrumentId, currentCulture, anchorUicInstrumentIdBySection);

            foreach (var part in parts)
            {
                if (!instrumentsByUicInstrumentId.TryGetValue(part.BaseInstrumentId, out var baseInstrument))
                    continue;

                // A part's section is the section of its base instrument after the anchor swap, so
                // a doubled instrument from another section does not move the player.
                var sectionId = baseInstrument.Section.Id;

                if (!linesBySection.TryGetValue(sectionId, out var list))
                {
                    list = new List<ParsedPlayerPart>();
                    linesBySection[sectionId] = list;
                }

                list.Add(part);
            }
        }

        // 3) Give anchor players without a chair number (chair 0) the smallest free chair number
        //    (Zinfonia sometimes outputs doubling-only lines, like Violin2 alone).
        foreach (var (sectionId, partsForSection) in linesBySection)
        {
            // Only the eight wind and brass sections take part. Percussion, harp and strings keep
            // chair 0 even when they have an anchor.
            if (!IsLikelyAnchor(sectionId)) continue;
            
            if (!anchorUicInstrumentIdBySection.TryGetValue(sectionId, out var anchorUicInstrumentId)) continue;

            AllocateMissingAnchorChairNumbers(partsForSection, anchorUicInstrumentId);
        }

        // 4) For each section model, compute player count and doublings string (SectionModel.cs).
        foreach (var section in sections)
        {
            if (!linesBySection.TryGetValue(section.Id, out var lines))
                continue;

            // Despite its name this runs synchronously, and it overwrites the count and doublings
            // of each section it gets.
            BuildSingleSectionAsync(
                    lines,
                    section,
                    instrumentsByUicInstrumentId,
                    currentCulture);
        }

        // If any string section is present, apply the default string counts: violin=2, viola=1, cello=1, bass=1.
        var strPresent = linesBySection.ContainsKey(Sections.ViolinSectionId) ||
            linesBySection.ContainsKey(Sections.ViolaSectionId) ||
            linesBySection.ContainsKey(Sections.CelloSectionId) ||
            linesBySection.ContainsKey(Sections.BassSectionId);
        if (strPresent)
        {
            // These defaults replace the counts BuildSingleSectionAsync computed for all four
            // string sections, even if only one of them had parts; the doubling strings it built
            // remain.
            var (defaultViolinCount, defaultViolaCount, defaultCelloCount, defaultBassCount) = DefaultStringCounts;
            // Each of the four string sections must be present in sections here, since the result
            // of FirstOrDefault is dereferenced directly.
            sections.FirstOrDefault(s => s.Id == Sections.ViolinSectionId)!.NumberOfPlayersInSection =
                defaultViolinCount;
            sections.FirstOrDefault(s => s.Id == Sections.ViolaSectionId)!.NumberOfPlayersInSection =
                defaultViolaCount;
            sections.FirstOrDefault(s => s.Id == Sections.CelloSectionId)!.NumberOfPlayersInSection =
                defaultCelloCount;
            sections.FirstOrDefault(s => s.Id == Sections.BassSectionId)!.NumberOfPlayersInSection =
                defaultBassCount;
        }
    }

    /// <summary>
    /// Expands a Zinfonia UIC entry into player parts:
    /// - every non-doubling instrument starts a new player part; doublings are attached to the current player
    /// - a single anchor player with chair 0 and a quantity above 1 is expanded into chairs 1..n
    /// </summary>
    private static List<ParsedPlayerPart> ExpandPlayersFromLine(ZinfoniaUicLine line, Dictionary<int, InstrumentModel> instrumentsByUicInstrumentId, CultureInfo currentCulture, Dictionary<Guid, int> anchorUicInstrumentIdBySection)
    {
        // The parts are built in two passes: first grouped by player, then the anchor swap, then
        // the optional chair expansion.
        var parts = new List<ParsedPlayerPart>();
    
        ParsedPlayerPart? currentPerson = null;

        foreach (var uic in line.EnumerateUics())
        {
            // Entries that are not physical and instruments that are not loaded are dropped
            // silently. A doubling that follows a dropped main instrument therefore attaches to
            // the previous player.
            if (UicBits.IsNoPhysical(uic)) continue;

            var uicInstrumentId = (int)UicBits.GetInstrumentId(uic);
            if (!instrumentsByUicInstrumentId.TryGetValue(uicInstrumentId, out var instrument)) continue;

            // The number taken from the UIC becomes the chair number; 0 means no chair was given.
            var number = UicBits.GetNumber(uic);

            if (!UicBits.IsDoubling(uic))
            {
                currentPerson = new ParsedPlayerPart
                {
                    BaseInstrumentId = uicInstrumentId, ChairNumber = number,
                    BaseInstrumentAbbrviation = instrument.GetAbbreviation(currentCulture).Name
                };
                parts.Add(currentPerson);
                continue;
            }

            // Doubling: attach to the current main player (or bootstrap if missing).
            if (currentPerson is null)
            {
                // A doubling with no player before it starts a player whose base is the doubled
                // instrument itself.
                currentPerson = new ParsedPlayerPart { BaseInstrumentId = uicInstrumentId, ChairNumber = number,
                    BaseInstrumentAbbrviation = instrument.GetAbbreviation(currentCulture).Name };
                parts.Add(currentPerson);
            }
            else
            {
                currentPerson.Doubles.Add(new DoubleSpec(uicInstrumentId, instrument.GetAbbreviation(currentCulture).Name, number));
            }
        }

        // If a part doubles the anchor instrument of its section (e.g. Timp2 has [big drum(12), Timp(1)]),
        // make the anchor the base instrument and move the old base to the front of Doubles.
        foreach (var part in parts)
        {
            // Example of the swap: a part with base triangle and Doubles [Timpani(1)] in the
            // timpani section becomes base Timpani with chair 1 and Doubles [triangle(old chair)].
            if (!instrumentsByUicInstrumentId.TryGetValue(part.BaseInstrumentId, out var baseInstrument)) continue;
            var sectionId = baseInstrument.Section.Id;
            // The anchor is looked up from the base instrument's section, so only that section's
            // anchor can be promoted.
            if (!anchorUicInstrumentIdBySection.TryGetValue(sectionId, out var anchorUicInstrumentId)) continue;
            if (part.BaseInstrumentId == anchorUicInstrumentId) continue;

            var anchorDoubleIndex = part.Doubles.FindIndex(d => d.InstrumentId == anchorUicInstrumentId);
            if (anchorDoubleIndex < 0) continue;

            if (!instrumentsByUicInstrumentId.TryGetValue(anchorUicInstrumentId, out var anchorInstrument)) continue;

            var anchor = part.Doubles[anchorDoubleIndex];
            var oldBaseInstrumentId = part.BaseInstrumentId;
            var oldBaseInstrumentAbbrviation = part.BaseInstrumentAbbrviation;
            var oldBaseInstrumentChairNumber = part.ChairNumber;

            part.BaseInstrumentId = anchorUicInstrumentId;
            part.BaseInstrumentAbbrviation = anchorInstrument.GetAbbreviation(currentCulture).Name;
            part.ChairNumber = anchor.Number;
            part.Doubles.RemoveAt(anchorDoubleIndex);
            // The old base goes to index 0 so it comes first among the doublings in the output
            // string.
            part.Doubles.Insert(0, new DoubleSpec(oldBaseInstrumentId, oldBaseInstrumentAbbrviation, oldBaseInstrumentChairNumber));
        }
        // Expands only one wind or brass part at chair 0 with a quantity above 1. For example,
        // quantity 3 gives three copies at chairs 1, 2 and 3, each with the same doubling entries.
        // Any other line returns the parts as they are.
        return line.Quantity > 1 && parts.Count == 1 &&
               parts[0].ChairNumber == 0 &&
               IsLikelyAnchor(instrumentsByUicInstrumentId[parts[0].BaseInstrumentId].Section.Id)
            ? Enumerable.Range(1, line.Quantity).Select(n =>
            {
                var player = parts[0];
                var p = new ParsedPlayerPart
                {
                    BaseInstrumentId = player.BaseInstrumentId,
                    ChairNumber = n,
                    BaseInstrumentAbbrviation = player.BaseInstrumentAbbrviation
                };
                p.Doubles.AddRange(player.Doubles);
                return p;
            }).ToList()
            : parts;
    }

    /// <summary>
    /// One player: the UIC id, chair number and localized abbreviation of the main instrument, plus
    /// the doublings in the order they were read. Later steps change Doubles in place.
    /// </summary>
    private sealed class ParsedPlayerPart
    {
        public int BaseInstrumentId { get; set; }
        public int ChairNumber { get; set; }
        public string BaseInstrumentAbbrviation { get; set; } = "";
        public List<DoubleSpec> Doubles { get; } = new();
    }

    /// <summary>
    /// Lists the wind and brass sections. Only these get quantity expansion and missing-chair
    /// allocation.
    /// </summary>
    private static bool IsLikelyAnchor(Guid sectionId) =>
        sectionId == Sections.FluteSectionId ||
        sectionId == Sections.OboeSectionId ||
        sectionId == Sections.ClarinetSectionId ||
        sectionId == Sections.BassoonSectionId ||
        sectionId == Sections.HornSectionId ||
        sectionId == Sections.TrumpetSectionId ||
        sectionId == Sections.TromboneSectionId ||
        sectionId == Sections.TubaSectionId;

    /// <summary>
    /// Chairs are given in list order, and each new chair counts as taken. Example: anchor chairs
    /// [2, 0, 0] become [2, 1, 3]. Parts of other instruments neither use nor block numbers.
    /// </summary>
    private static void AllocateMissingAnchorChairNumbers(List<ParsedPlayerPart> partsForSection, int anchorUicInstrumentId)
    {
        var used = new HashSet<int>(
        partsForSection
            .Where(p => p.BaseInstrumentId == anchorUicInstrumentId && p.ChairNumber > 0)
            .Select(p => p.ChairNumber));

        foreach (var p in partsForSection)
        {
            if (p.BaseInstrumentId != anchorUicInstrumentId) continue;
            if (p.ChairNumber != 0) continue;

            // allocate smallest unused chair number >= 1
            var next = 1;
            while (used.Contains(next)) next++;
            p.ChairNumber = next;
            used.Add(next);
        }
    }
    
    //  - Computes the number of players of the section and its doublings string:
    //      - SectionModel.InstrumentDoublings combines the doublings of all players, separated by "."
    private void BuildSingleSectionAsync(IEnumerable<ParsedPlayerPart> sectionLines, SectionModel section,
        Dictionary<int, InstrumentModel> instrumentsByUicInstrumentId, CultureInfo currentCulture)
    {
        section.NumberOfPlayersInSection = 0;
        section.InstrumentDoublings = "";
        int? anchorInstrumentUicInstrumentId = null;
        // The anchor's UIC is found by searching the dictionary values for the anchor Guid. An
        // alias entry returns the same model, so the result is unchanged.
        if(anchorInstrumentIdBySection.TryGetValue(section.Id, out var anchorInstrumentId))
        {
            var anchorEntity = instrumentsByUicInstrumentId.Values.FirstOrDefault(i => i.Id == anchorInstrumentId);
            if (anchorEntity is not null)
            {
                anchorInstrumentUicInstrumentId = anchorEntity.UIC;
            }
        }
        var players = new List<SectionPlayer>();
        
        //  Sort by chair number: anchor (0, f.i. 4Cor: 4Cor.2Cor.3Cor.Cor) should be first
        foreach (var sectionLine in sectionLines.OrderByDescending(sl =>
                     anchorInstrumentUicInstrumentId.HasValue &&
                     sl.BaseInstrumentId == anchorInstrumentUicInstrumentId.Value).ThenBy(sl => sl.ChairNumber))
        {
            if (!instrumentsByUicInstrumentId.TryGetValue(sectionLine.BaseInstrumentId, out var currentInstrument))
                continue;

            var isAnchor = anchorInstrumentUicInstrumentId.HasValue && sectionLine.BaseInstrumentId == anchorInstrumentUicInstrumentId.Value;
            var player = new SectionPlayer
            {
                ChairNumber = sectionLine.ChairNumber, AnchorAbbreviation = sectionLine.BaseInstrumentAbbrviation,
                IsAnchor = isAnchor
            };
            
            // A non-anchor player lists its own base instrument as its first doubling, ahead of
            // the part's other doublings. An anchor player lists only the part's doublings.
            if (!isAnchor)
            {
                player.Doubles.Add(new DoubleSpec(sectionLine.BaseInstrumentId, currentInstrument.GetAbbreviation(currentCulture).Name, sectionLine.ChairNumber));
            }
            player.Doubles.AddRange(sectionLine.Doubles);

            players.Add(player);
        }

        // The count is the number of parts whose base instrument was resolved, and each part is
        // one player.
        section.NumberOfPlayersInSection = players.Count;
        var allPlayersHaveNoDoubles = players.All(p => !p.HasDoubles);
        
        // Gives an empty string when no player doubles. Otherwise every player adds a segment,
        // joined with ".", including players who have no doublings.
        if (allPlayersHaveNoDoubles)
        {
            section.InstrumentDoublings = "";
        }
        else
        {
            var sectionPlayer = players.Select(p => p.ToDoublingString());
            section.InstrumentDoublings = string.Join(".", sectionPlayer);
        }
    }

    /// <summary>
    /// Player counts for violin, viola, cello and bass, used when any string section received
    /// parts.
    /// </summary>
    private static readonly (int Violin, int Viola, int Cello, int Bass) DefaultStringCounts = (2, 1, 1, 1);

    /// <summary>
    /// Maps each section id to the Guid Id of its anchor InstrumentModel; it is matched on Id, not
    /// on UIC. It covers more sections than IsLikelyAnchor, so percussion, harp and strings still
    /// get the anchor swap and anchor-first ordering.
    /// </summary>
    private static Dictionary<Guid, Guid> anchorInstrumentIdBySection = new Dictionary<Guid, Guid>()
    {
        { Sections.FluteSectionId, new Guid("fde18489-d6e9-4ee7-8876-098637bfa4a9") }, // flute
        { Sections.OboeSectionId, new Guid("5c6c3a60-0c6c-4ee7-8df9-d92dfab3db45") }, // oboe
        { Sections.ClarinetSectionId, new Guid("977bbb86-5aea-46e9-8975-b066ad17ab6b") }, // clarinet
        { Sections.BassoonSectionId, new Guid("f4e23992-e205-4490-bf19-98c57a6f784b") }, // bassoon
        { Sections.HornSectionId, new Guid("680b87ce-2b85-41de-9e8c-40ca8bbba170") }, // horn
        { Sections.TrumpetSectionId, new Guid("5880c882-24a7-4372-a2cb-8aaf6b2c45ec") }, // trumpet
        { Sections.TromboneSectionId, new Guid("0b5e5941-cafb-4091-907b-71a7e7edb2f9") }, // trombone
        { Sections.TubaSectionId, new Guid("de3ce805-2b34-4bc3-b590-67d105bc4b16") }, // tuba
        { Sections.TimpaniSectionId, new Guid("2de787bb-0412-45b0-98dd-345ab49aadfd") }, // timpani
        { Sections.PercussionSectionId, new Guid("6cbc2a94-7ed2-4be1-836b-33660cc7628c") }, // percussion
        { Sections.HarpSectionId, new Guid("8450d354-17fe-4ba9-bf7e-5db5bca07b29") }, // harp
        { Sections.ViolinSectionId, new Guid("8b3b4ef4-ab60-4ae1-945e-84f12993ad6b") }, // violin
        { Sections.ViolaSectionId, new Guid("e9bc0610-8c32-4748-84f5-74ff8ff63c4c") }, // viola
        { Sections.CelloSectionId, new Guid("b41ba412-8de0-4751-9cc0-1daf8061d563") }, // cello
        { Sections.BassSectionId, new Guid("e752ab66-81a6-4c50-9ac0-e5519bec9d43") } // bass
    };

}
