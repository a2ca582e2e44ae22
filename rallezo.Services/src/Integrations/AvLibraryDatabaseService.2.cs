/*
 * Searches a remote music library over HTTP for works matching a composer and title, and turns
 * each returned work into a search result holding a work model and a filled-in list of sections.
 * SearchLibrary builds the query URL from stored settings, downloads and deserialises the JSON,
 * and then maps every work concurrently. For each work, GetSections first normalises the detail
 * separators. It then matches each instrumentation entry to a section by name, or by instrument
 * name if that is enabled. Failing both, it spreads the entry's detail parts across sections one
 * player at a time.
 */
#nullable enable

using Avalonia.Controls;
using Newtonsoft.Json;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Integrations.Models;
using rallezo.Services.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace rallezo.Services.Integrations;

public class AvLibraryDatabaseService : ILibraryDatabaseService
{
    private ISettingsService _settingsService;
    private ISectionsService _sectionsService;
    private IInstrumentsService _instrumentsService;

    public AvLibraryDatabaseService(ISettingsService settingsService,
                                    ISectionsService sectionsService,
                                    IInstrumentsService instrumentsService)
    {
        // Default display name; the Name setter lets callers replace it.
        _name = "ArtsVision";
        _settingsService = settingsService;
        _sectionsService = sectionsService;
        _instrumentsService = instrumentsService;
    }

    string _name;
    public string Name { get => _name; set => _name = value; }

    /// <summary>
    /// Only composer and title are percent-escaped, with null becoming empty; base URL, key and id
    /// are appended exactly as stored. For example, composer "Mahler &amp; Co" becomes
    /// Composer=Mahler%20%26%20Co.
    /// </summary>
    private async Task<string> BuildUrl(string composer,
                                  string title)
    {
        StringBuilder output = new StringBuilder();
        var apiKey = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvApiKey");
        var epicId = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvEpicId");
        var baseUrl = await _settingsService.ReadSettingAsync<string>("ApisSettings.AvBaseUrl");
        output.Append(baseUrl);
        output.Append("/api/getdata/?apikey=");        
        output.Append(apiKey);
        output.Append("&epicId=");
        output.Append(epicId);
        output.Append("&Composer=");
        output.Append(Uri.EscapeDataString(composer ?? string.Empty));
        output.Append("&Title=");
        output.Append(Uri.EscapeDataString(title ?? string.Empty));
        return output.ToString();
    }

    
    /// <summary>
    /// GetStringAsync throws on a non-success status or a network failure, and the exception
    /// propagates out of SearchLibrary to its caller.
    /// </summary>
    private async Task<string> FetchUrlAsync(string url)
    {
        using (var client = new HttpClient())
        {
            string response = await client.GetStringAsync(url);  
            return response;
        }
    }

    /// <summary>
    /// Gives null for a JSON null body; the null check in SearchLibrary covers that case as well as
    /// missing Data or Works.
    /// </summary>
    private Rootobject DeserialiseJson(string input)
    {
        var dataTypes = JsonConvert.DeserializeObject<Rootobject>(input);
        return dataTypes;
    }

    public async Task<IEnumerable<SearchResultModel>> SearchLibrary(string composer, string title)
    {
        string url = await BuildUrl(composer, title);

        var json = await FetchUrlAsync(url);
        var rootObject = DeserialiseJson(json);

        if (rootObject?.Data?.Works is null) return [];

        // Each work is mapped in its own task; Task.WhenAll returns the results in the same order
        // as Works, so result order follows the response.
        var tasks = rootObject.Data.Works.Select(async w =>
        {
            var sections = await GetSections(w);
            var workModel = GetWorkModel(w);
            var foundWorkModel = new FoundWorkModel(workModel, sections);

            return new SearchResultModel
            {
                Id = w.Id.ToString(),
                FullAuthorshipInfo = w.Composer,
                Title = w.Title,
                FoundWorkModel = foundWorkModel
            };
        });

        return await Task.WhenAll(tasks);
    }

    private WorkModel GetWorkModel(Work work)
    {
        // A null title becomes empty; composer and arranger strings go to the model's own setters,
        // which may receive null.
        WorkModel model = new WorkModel
        {
            Title = (work.Title ?? "")
        };
        model.SetComposer(work?.Composer);
        model.SetArrangerAndOrchestrator(work?.Arranger);
        return model;
    }

    private async Task<IEnumerable<SectionModel>> GetSections(Work work)
    {
        // Sanitising must run first so that detail lists use the configured separator, which both
        // the doubling text below and the split in MoveExtrasToCorrectSections rely on.
        await SanitizeSeparators(work);
        // The first configured tertiary separator is used, or "." when the setting is missing or
        // empty.
        var separator = (await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.TertiaryInstrumentationSeparators"))?.FirstOrDefault() ?? ".";
        var fallbackToMatchingWithInstrumentNames = await _settingsService.ReadSettingAsync<bool>("ApisSettings.AvFallBackToMatchSectionByInstrumentName");
        // AV instrument names are often non-standard: Violins1|Violins 1|Violins2|Violins 2 etc are all 1st and 2nd violin sections
        // Below we strip off any numbers at the end and just find the family to match with

        var instrumentations = work.Instrumentation;
        if (instrumentations == null) return [];

        var sections = _sectionsService.GetSections();

        foreach (var instrumentation in instrumentations ?? [])
        {
            // "Violins 1" and "Violins1" both give ("Violins", 1); only the base name is compared
            // against every name of each section, ignoring case.
            var (sectionName, sectionNumberFromSectionName) = GetSectionAndNumber(instrumentation.Name);
            
            var section = sections.FirstOrDefault(s => s.Names.Any(n => string.Equals(n.Name, sectionName, StringComparison.OrdinalIgnoreCase)));
            // Fallback path: the sections service resolves the name as an instrument, and its
            // abbreviation is added to that section's doublings before the detail text is appended
            // below.
            if (section is null && fallbackToMatchingWithInstrumentNames)
            {
                var sectionIdAndAbbreviation = await _sectionsService.GetSectionIdAndInstrumentAbbreviationByInstrumentNameAsync(sectionName);
                if(sectionIdAndAbbreviation is not null)
                {
                    var (sectionId, abbreviation) = sectionIdAndAbbreviation.Value;
                    section = sections.FirstOrDefault(s => s.Id == sectionId);
                    if (section is not null)
                    {
                        section.InstrumentDoublings = section.InstrumentDoublings.Length > 0 ? section.InstrumentDoublings + separator + abbreviation : abbreviation;
                    }
                }                
            }

            // An entry that matches no section adds no players itself; only those of its detail
            // parts that resolve to a section are counted.
            if (section is null)
            {
                await MoveExtrasToCorrectSections(instrumentation, sections);
            }
            else
            {
                // The detail text is appended with the separator when earlier doublings exist.
                var detailText = instrumentation.Detail ?? string.Empty;
                // Text is joined with the separator only when both sides are non-empty, so
                // doublings "picc" plus detail "alto fl" give "picc.alto fl", while an empty side
                // simply concatenates.
                section.InstrumentDoublings = section.InstrumentDoublings.Length > 0 && detailText.Length > 0 ? section.InstrumentDoublings + separator + detailText : section.InstrumentDoublings + detailText;
                section.NumberOfPlayersInSection += PopulateNumberOfPlayers(instrumentation, section, sectionNumberFromSectionName);
            }
        }
        return sections;
    }

    /// <summary>
    /// For each configured detail separator in turn, replaces it with the tertiary separator, then
    /// splits, trims every part and rejoins. With separators "," and "/" and replacement ".", "picc
    /// , alto fl/ bass fl" becomes "picc.alto fl.bass fl".
    /// </summary>
    private async Task SanitizeSeparators(Work work)
    {
        if (work.Instrumentation == null) return;
        var separators = await _settingsService.ReadSettingAsync<string[]>("ApisSettings.AvDetailSeparators");
        var replacementSeparator = (await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.TertiaryInstrumentationSeparators"))?.FirstOrDefault() ?? ".";
        foreach (var instrumentation in work.Instrumentation)
        {
            if (instrumentation.Detail == null) continue;

            foreach (var separator in separators)
            {
                var detail = instrumentation.Detail.Replace(separator, replacementSeparator);
                var detailArray = detail.Split(replacementSeparator).Select(d => d.Trim());
                instrumentation.Detail = string.Join(replacementSeparator, detailArray);
            }
        }        
    }

    /// <summary>
    /// The section group takes every leading non-digit, so only a trailing run of digits becomes
    /// the number. Names that start with a digit or have digits in the middle, such as "2nd
    /// Violins" or "Horn 2 in F", fail the match and come back whole with no number.
    /// </summary>
    private (string sectionName, int? number) GetSectionAndNumber(string sectionName)
    {
        string pattern = @"^(?<section>[^\d]+)\s*(?<number>\d*)$";

        Regex regex = new Regex(pattern);
        Match match = regex.Match(sectionName);

        if (match.Success)
        {
            string section = match.Groups["section"].Value.Trim();
            string numberSection = match.Groups["number"].Value;
            int? number = string.IsNullOrEmpty(numberSection) ? null : int.Parse(numberSection);
            return (section, number);
        }
        return (sectionName, null);
    }

    /// <summary>
    /// Each detail part is looked up as an abbreviation or instrument name. Every part that
    /// resolves to one of the given sections adds one player there and is appended to its
    /// doublings; unresolved parts are skipped, and a null detail adds nothing.
    /// </summary>
    private async Task MoveExtrasToCorrectSections(Instrumentation instrumentation, IEnumerable<SectionModel> sections)
    {
        var separator = (await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.TertiaryInstrumentationSeparators"))?.FirstOrDefault() ?? ".";
        var detail = instrumentation.Detail;
        if (detail is null) return;
        var separatedDetailParts = detail.Split(separator);
        foreach ( var detailPart in separatedDetailParts)
        {
            var abbreviationOrInstrumentName = detailPart.Trim();
            var sectionId = await _instrumentsService.GetSectionIdByAbbreviationOrInstrumentName(abbreviationOrInstrumentName);
            var section = sections.FirstOrDefault(s => s.Id == sectionId);
            if (section is null) continue;
            section.NumberOfPlayersInSection += 1;
            section.InstrumentDoublings = section.InstrumentDoublings.Length > 0 ? section.InstrumentDoublings + separator + detailPart : detailPart;
        }   
    }

    private string PopulateInstrumentDoubling(Instrumentation instrumentation)
    {
        return instrumentation.Detail ?? string.Empty;
    }

    /// <summary>
    /// A strings section with no count in the data is taken as one player, an explicit count is
    /// used as given for any family, and a non-strings entry without a count adds zero. For
    /// example, Violins with no Number adds 1 and Flute with Number 2 adds 2.
    /// </summary>
    private int PopulateNumberOfPlayers(Instrumentation instrumentation, SectionModel section, int? numberFromSectionName = null)
    {
        if(instrumentation.Number is null && section.Family.Id == Families.StringsFamilyId)
        {
            return 1;
        }
        if(instrumentation.Number is not null)
        {
            return instrumentation.Number.Value;
        }
        return 0;
    }

    /// <summary>
    /// Single-work lookup always throws; works are obtained only through SearchLibrary.
    /// </summary>
    public Task<FoundWorkModel> GetWork(string Id)
    {
        throw new NotSupportedException("Fetching a single work is not supported.");
    }
}
