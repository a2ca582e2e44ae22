/*
 * Turns a work and its players into new part file names with matching PDF metadata, and reads
 * work, part and section details back from an existing file. To read a file, it takes the file's
 * metadata field by field and fills gaps from a match of the file name against the ensemble's
 * naming template, or a fixed demo template for demo files. Section lookups try a recorded id
 * first and then fall back to name-based searches in the database.
 * PopulatePropertiesAndSetPrintDefaultsAsync fills a file model and picks its print settings, and
 * renaming and duplication both end by calling it on the new file. Renames run in list order with
 * progress reports, and a failure carries its index so UndoFileRenamingAsync can move the earlier
 * files back.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Conversion;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.FileNaming.Templates;
using rallezo.Services.Exceptions;
using rallezo.Services.Helpers;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Metadata;
using rallezo.Services.Metadata.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using Microsoft.EntityFrameworkCore;

namespace rallezo.Services.FileNaming
{
    public class FileService : IFileService
    {
        /// <summary>
        /// Fixed reader for demo files, built once and shared. It never depends on the current
        /// ensemble's profile, so demo names parse the same way in every ensemble.
        /// </summary>
        private static readonly FileNameTemplateReader DemoReader = new(
            FileNameTemplate.Parse("<PlayerWithinOrchestraNumber> - <ComposerLastName>, <ComposerFirstName> - <Title> - <Edition> - <PartInstruments>"));

        // Used when a file name doesn't match the template: reads nothing, so every
        // file just routes to its fallback group instead of being mis-parsed.
        private static readonly FileNameTemplateMatch NoMatch = new(false, false, Match.Empty);

        /// <summary>
        /// Only the ASCII digits 0 to 9 count as number characters, so any other character,
        /// including digits from other scripts, ends or skips a run.
        /// </summary>
        private static readonly char[] NumberChars = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

        private IDbContextFactory<ApplicationDbContext> _contextFactory;
        private readonly ISettingsService _settingsService;
        private readonly IPrintService _printService;
        private readonly IInstrumentsService _instrumentsService;
        private readonly IMetadataService _metadataService;
        private readonly IPdfInitialisationService _pdfInitialisationService;
        private readonly IPartDesignationPatternSource _designationPatterns;
        private readonly Ensembles.ICurrentEnsemble _currentEnsemble;
        private readonly IFileNamingProfileService _fileNamingProfileService;

        public FileService(IDbContextFactory<ApplicationDbContext> contextFactory,
                           ISettingsService settingsService,
                           IPrintService printService,
                           IInstrumentsService instrumentsService,
                           IMetadataService metadataService,
                           IPdfInitialisationService pdfInitialisationService,
                           Ensembles.ICurrentEnsemble currentEnsemble,
                           IPartDesignationPatternSource designationPatterns,
                           IFileNamingProfileService fileNamingProfileService)
        {
            _designationPatterns = designationPatterns;
            _contextFactory = contextFactory;
            _settingsService = settingsService;
            _printService = printService;
            _instrumentsService = instrumentsService;
            _metadataService = metadataService;
            _pdfInitialisationService = pdfInitialisationService;
            _currentEnsemble = currentEnsemble;
            _fileNamingProfileService = fileNamingProfileService;
        }

        /// <summary>
        /// True when the current ensemble's naming profile uses the given component for a work
        /// with or without an arranger and orchestrator.
        /// </summary>
        public async Task<bool> IsComponentRequiredAsync(string componentName, Arranger arranger, Orchestrator orchestrator)
        {
            // Only the Yes value of each enum counts as present; every other value is treated as
            // absent before the bool overload decides.
            bool hasArranger = arranger == Arranger.Yes;
            bool hasOrchestrator = orchestrator == Orchestrator.Yes;
            return await IsComponentRequiredAsync(componentName, hasArranger, hasOrchestrator);
        }

        public async Task<bool> IsComponentRequiredAsync(string componentName, bool hasArranger, bool hasOrchestrator)
        {
            // The profile is fetched fresh on every call for whichever ensemble is current at that
            // moment, so a switch of ensemble is picked up immediately.
            var profile = await _fileNamingProfileService
                .GetForEnsembleAsync(await _currentEnsemble.GetIdAsync());
            return profile.Template.Uses(componentName, hasArranger, hasOrchestrator);
        }
        
        /// <summary>
        /// Loads the naming profile for rename preview/rename time. Nothing is snapshotted or
        /// cached: the renders run off this, the actual rename runs off this, and whatever the
        /// user sees as a preview is what gets written.
        /// </summary>
        public async Task<FileNameGenerationSettings> LoadGenerationSettingsAsync(Guid ensembleId)
        {
            var profile = await _fileNamingProfileService.GetForEnsembleAsync(ensembleId);
            return FileNameGenerationSettings.From(profile);
        }

        /// <summary>
        /// Synchronous on purpose: the rename preview is a handful of in-process string
        /// renders.
        /// </summary>
        public IReadOnlyList<FileNameAndMetadataModel> GetNewFiles(
            IEnumerable<PlayerModel> players, WorkModel work, FileNameGenerationSettings settings)
        {
            ArgumentNullException.ThrowIfNull(players);
            ArgumentNullException.ThrowIfNull(work);
            ArgumentNullException.ThrowIfNull(settings);

            var newFiles = new List<FileNameAndMetadataModel>();
            // The players are materialised once, so the maximum and the loop below see the same
            // sequence even if the source enumerable is lazy.
            var playerList = players.ToList();
            // The highest orchestra index across the whole set, stamped on every item. For indices
            // 1, 2 and 5 every file gets 5. Max skips null players and null indices, an empty list
            // gives null, and a list whose indices are all null also gives null.
            int? highestNumberInSet = playerList.Count == 0 ? null : playerList.Max(p => p?.PlayerWithinOrchestraIndex);

            foreach (var player in playerList)
            {
                // Throwing here abandons the whole list, so the caller gets either one item per
                // player or nothing.
                if (player is null || player.Section is null)
                {
                    throw new InvalidOperationException("Each filename-generation player must have a section.");
                }

                // The file name comes from the same settings object the caller previewed, and
                // metadata fields are copied alongside it from the same work and player.
                var item = new FileNameAndMetadataModel { FileName = settings.FileNameOf(work, player) };
                item.Metadata.ComposerFirstName = work.ComposerFirstName;
                item.Metadata.ComposerLastName = work.ComposerLastName;
                // When a work has no arranger or orchestrator, those names are written as empty
                // strings, so stale names left on the work model never reach the metadata.
                bool hasArranger = work.HasArranger == Arranger.Yes;
                bool hasOrchestrator = work.HasOrchestrator == Orchestrator.Yes;
                item.Metadata.ArrangerFirstName = hasArranger ? work.ArrangerFirstName : "";
                item.Metadata.ArrangerLastName = hasArranger ? work.ArrangerLastName : "";
                item.Metadata.OrchestratorFirstName = hasOrchestrator ? work.OrchestratorFirstName : "";
                item.Metadata.OrchestratorLastName = hasOrchestrator ? work.OrchestratorLastName : "";
                item.Metadata.Title = work.Title;
                item.Metadata.Edition = work.Edition;
                item.Metadata.PlayerWithinOrchestraIndex = player.PlayerWithinOrchestraIndex;
                item.Metadata.PlayerWithinSectionIndex = player.PlayerWithinSectionIndex;
                item.Metadata.SectionWithinOrchestraIndex = player.Section.SectionWithinOrchestraIndex;
                item.Metadata.PartInstruments = player.PartInstruments;
                item.Metadata.PartAbbreviations = player.PartAbbreviations;
                item.Metadata.SectionId = player.Section.Id;
                // ToArray gives each item's metadata its own array, separate from the player's
                // collection.
                item.Metadata.PrintableParts = player.PrintableParts.ToArray();
                item.Metadata.SubNumber = player.SubNumberValue;
                item.Metadata.SubNumberText = player.SubNumberText;
                item.Metadata.CombinedCount = player.CombinedCount;
                item.Metadata.HighestNumberInSet = highestNumberInSet;
                item.Metadata.WorkNumber = work.WorkNumber;
                item.Metadata.Season = work.Season;
                item.Metadata.Series = work.Series;
                newFiles.Add(item);
            }

            return newFiles.AsReadOnly();
        }

        public async Task<string?> GetPartInstrumentsFromFileAsync(IFile file)
        {
            // A value already set on the file wins outright and is returned as it is. Metadata and
            // the name are read only when the file has none.
            if (!string.IsNullOrWhiteSpace(file.PartInstruments))
            {
                return file.PartInstruments;
            }

            var match = await GetMatchAsync(file);
            var fileMetadataModel = _metadataService.ReadMetadataProperties(file);
            // Metadata is read before the template match is used, because the private overload
            // prefers metadata.
            return await GetPartInstrumentsFromFileAsync(fileMetadataModel, match.Match);

        }

        private async Task<string?> GetPartInstrumentsFromFileAsync(FileMetadataModel fileMetadataModel, Match match)
        {
            // Any non-null metadata value, even an empty one, is returned unchanged and without
            // space normalisation.
            var partInstruments = fileMetadataModel.PartInstruments;
            if (partInstruments is not null)
                return partInstruments;

            // An unmatched or missing group yields an empty string, so a name that did not match
            // the template falls through to the abbreviation path.
            partInstruments = match.Groups["PartInstruments"].Value;
            if (!string.IsNullOrWhiteSpace(partInstruments))
                return NormalizeSpaces(partInstruments);

            var partAbbreviations = match.Groups["PartAbbreviations"].Value;
            var abbreviations = partAbbreviations;
            var sectionId = await GetSectionIdAsync(fileMetadataModel, match);
            var ensembleId = await _currentEnsemble.GetIdAsync();
            // As a last resort, the abbreviations from the name are expanded using the names known
            // for the file's section in the current ensemble. If no section is found, sectionId is
            // null and the service call receives null.
            partInstruments = await ConvertAbbreviationsToFullNames(abbreviations, sectionId, ensembleId);
            return NormalizeSpaces(partInstruments);
        }

        private async Task<string?> GetPartAbbreviationsFromFileAsync(FileMetadataModel fileMetadataModel, Match match)
        {
            // Mirror image of the part-instruments reader: metadata first, then the name's
            // abbreviations group, then a conversion of the name's full instrument names.
            var partAbbreviations = fileMetadataModel.PartAbbreviations;
            if (partAbbreviations is not null)
            {
                return partAbbreviations;
            }

            partAbbreviations = match.Groups["PartAbbreviations"].Value;
            if (!string.IsNullOrWhiteSpace(partAbbreviations))
            {
                return NormalizeSpaces(partAbbreviations);
            }

            var partInstruments = match.Groups["PartInstruments"].Value;

            var instruments = partInstruments;
            var sectionId = await GetSectionIdAsync(fileMetadataModel, match);
            var ensembleId = await _currentEnsemble.GetIdAsync();
            partAbbreviations = await ConvertFullNamesToAbbreviations(instruments, sectionId, ensembleId);
            return NormalizeSpaces(partAbbreviations);
        }

        public string? NormalizeSpaces(string? input)
        {
            // Null and empty inputs come back unchanged; whitespace-only input becomes an empty
            // string after the trim below.
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // Underscores and hyphens become spaces, runs of whitespace collapse to one space, and
            // the ends are trimmed. For example, "Flute_1 - Piccolo" becomes "Flute 1   Piccolo"
            // and then "Flute 1 Piccolo".
            string normalized = input.Replace('_', ' ')
                                      .Replace('-', ' ');
            normalized = Regex.Replace(normalized, @"\s+", " ");

            return normalized.Trim();
        }

        public async Task<string> ConvertAbbreviationsToFullNames(string partAbbreviations, Guid? sectionId = null, Guid? ensembleId = null)
        {
            // The map of abbreviations to full names is scoped by the optional section and
            // ensemble ids.
            Dictionary<string, string> instrumentNameByAbbreviations = await _instrumentsService.GetInstrumentNameByAbbreviations(sectionId, ensembleId);

            // Longer abbreviations are replaced first, so a short key that is also the start of a
            // longer one cannot split the longer one before it is replaced whole.
            var abbreviations = instrumentNameByAbbreviations.Keys.OrderByDescending(a => a.Length);

            string result = partAbbreviations;
            foreach (var abbreviation in abbreviations)
            {
                var fullName = instrumentNameByAbbreviations[abbreviation];
                // The lookarounds reject a neighbouring letter but not a digit or space. A key
                // matches in "Fl 1" or "Fl1" but not inside a longer word, and case is ignored.
                string pattern = @"(?<![a-zA-Z])" + Regex.Escape(abbreviation) + @"(?![a-zA-Z])";
                result = Regex.Replace(result, pattern, fullName, RegexOptions.IgnoreCase);
            }
            return result;
        }

        public async Task<string> ConvertFullNamesToAbbreviations(string partInstruments, Guid? sectionId = null, Guid? ensembleId = null)
        {
            Dictionary<string, string> abbreviationByInstrumentNames = await _instrumentsService.GetAbbreviationByInstrumentNames(sectionId, ensembleId);

            var instrumentNames = abbreviationByInstrumentNames.Keys.OrderByDescending(n => n.Length);

            // Unlike the reverse conversion, the input is space-normalised first, so names written
            // with underscores or hyphens still match multi-word entries.
            string result = NormalizeSpaces(partInstruments);
            foreach (var instrumentName in instrumentNames)
            {
                var abbreviation = abbreviationByInstrumentNames[instrumentName];
                string pattern = @"(?<![a-zA-Z])" + Regex.Escape(instrumentName) + @"(?![a-zA-Z])";
                result = Regex.Replace(result, pattern, abbreviation, RegexOptions.IgnoreCase);
            }
            return result;
        }

        public async Task PopulatePropertiesAndSetPrintDefaultsAsync(IFile file)
        {
            // This decides whether values stored in the PDF metadata override those derived from
            // the file's section.
            var preferMetadata = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PreferMetadata");

            // Metadata and the template match are each read once and shared by the work, part and
            // section readers below. The work details must come from them before the print
            // settings, which rely on the same section lookup.
            var fileMetadata = _metadataService.ReadMetadataProperties(file);
            var match = await GetMatchAsync(file);
            file.WorkDetails = await GetWorkDetailsFromFileAsync(fileMetadata, match);
            file.PartInstruments = await GetPartInstrumentsFromFileAsync(fileMetadata, match.Match);
            file.PartAbbreviations = await GetPartAbbreviationsFromFileAsync(fileMetadata, match.Match);
            // The orchestra and section indices come only from metadata; the file name is never
            // consulted for them.
            if (fileMetadata is not null)
            {
                file.PlayerWithinOrchestraIndex = fileMetadata.PlayerWithinOrchestraIndex;
                file.PlayerWithinSectionIndex = fileMetadata.PlayerWithinSectionIndex;
            }

            // Copy-label numbers are metadata, if present at all — an absent key is the common
            // case and is not a sign of damage. Reading is deliberately infallible; see
            // CopyLabelPlanner.ReadCopyLabelNumbers.
            if (fileMetadata is not null)
            {
                Printing.CopyLabelPlanner.ReadCopyLabelNumbers(file, fileMetadata);
            }

            // A null result means no section could be identified from the recorded id, the
            // metadata names or the file name.
            var sectionDetails = await GetSectionPrintSettingsFromFileNameAsync(fileMetadata, match.Match);
            if(sectionDetails is not null)
            {
                file.SectionDetails = sectionDetails;
            }

            // With metadata preferred, each setting is chosen as metadata value, then section
            // value, then the file's existing value, field by field, so a partial metadata set
            // still picks up section values for the rest.
            if (preferMetadata)
            {
                file.NumCopies = fileMetadata?.NumberOfCopies ?? sectionDetails?.NumCopies ?? file.NumCopies;
                file.SelectedPrintType = fileMetadata?.PrintType ?? sectionDetails?.SelectedPrintType ?? file.SelectedPrintType;
                // With no page range in metadata, a recognised section clears the page range to an
                // empty string; only when no section is found is the old value kept.
                file.PagesToPrintString = fileMetadata?.PageRange ?? (sectionDetails is null ? file.PagesToPrintString : "");
                // The paper is looked up by the metadata's millimetre dimensions; a null result
                // falls through to the section's page size.
                var paperSize = await _printService.GetPaperByDimensions(fileMetadata?.PaperWidthMM, fileMetadata?.PaperHeightMM);
                file.PrintedPageSize = paperSize ?? sectionDetails?.PrintedPageSize ?? file.PrintedPageSize;
                // Desk-numbering settings follow the same three-step fallback as copies and print
                // type.
                file.AddNumbering = fileMetadata?.AddDeskNumbers ?? sectionDetails?.AddNumbering ?? file.AddNumbering;
                file.DeskNumberPrefix = fileMetadata?.DeskNumberPrefix ?? sectionDetails?.DeskNumberPrefix ?? file.DeskNumberPrefix;
                file.CopyNumbering = fileMetadata?.CopyNumbering ?? sectionDetails?.CopyNumbering ?? file.CopyNumbering;
                // `> 0`: a metadata 0 has no meaning here and is read as unset.
                file.FirstLabel = fileMetadata?.FirstLabel is > 0 ? fileMetadata.FirstLabel : null;
                // Like FirstLabel, these are cleared whenever metadata lacks a positive value,
                // even when the file held one before.
                file.FirstSubLabel = fileMetadata?.FirstSubLabel is > 0 ? fileMetadata.FirstSubLabel : null;
                file.TotalOverride = fileMetadata?.TotalOverride is > 0 ? fileMetadata.TotalOverride : null;
            }
            else if (sectionDetails is not null)
            {
                // Preference order is filename > metadata > defaults. The preceding `if (preferMetadata)` block
                // only applies the right order at init time. If preferMetadata is off, we must still prefer filename over defaults.
                file.NumCopies = sectionDetails.NumCopies;
                file.SelectedPrintType = sectionDetails.SelectedPrintType;
                file.PrintedPageSize = sectionDetails.PrintedPageSize;
                file.AddNumbering = sectionDetails.AddNumbering;
                file.DeskNumberPrefix = sectionDetails.DeskNumberPrefix;
                file.CopyNumbering = sectionDetails.CopyNumbering;
            }
            // else: file wasn't initialised - keep its current print settings

            // Section defaults for copy numbering. Null when the file named no recognisable
            // section; the consumer then falls back to the global defaults.
            file.DefaultCopyNumbers = sectionDetails is null ? null
                : new CopyNumbersDefaults(sectionDetails.AddNumbering,
                                          sectionDetails.DeskNumberPrefix,
                                          sectionDetails.CopyNumbering);
        }

        private async Task<FileNameTemplateMatch> GetMatchAsync(IFile file)
        {
            // Demo files are read with a fixed template; all others with the current
            // ensemble's naming profile.
            var reader = file.IsDemoFile
                ? DemoReader
                : new FileNameTemplateReader((await _fileNamingProfileService
                    .GetForEnsembleAsync(await _currentEnsemble.GetIdAsync())).Template);

            // A name that does not fit the template becomes NoMatch, so callers never see a null
            // match.
            return reader.Match(file.FileName) ?? NoMatch;
        }

        public async Task<SectionPrintModel?> GetSectionPrintSettingsFromFileNameAsync(FileMetadataModel fileMetadata, IFile fileModel)
        {
            // The public overload resolves the file's template match itself and then takes the
            // same path as the populate step.
            var match = await GetMatchAsync(fileModel);
            return await GetSectionPrintSettingsFromFileNameAsync(fileMetadata, match.Match);
        }

        private async Task<SectionPrintModel?> GetSectionPrintSettingsFromFileNameAsync(FileMetadataModel fileMetadataModel, Match match)
        {
            // Without a section no print settings can be chosen, so null tells the caller to keep
            // the file's own values.
            var sectionId = await GetSectionIdAsync(fileMetadataModel, match);
            if (sectionId is null)
                return null;

            var parts = fileMetadataModel.PrintableParts;
            if (parts is null || parts.Length == 0)
            {
                // Legacy name-only file (no metadata): reconstruct one part from the name.
                var partInstruments = fileMetadataModel.PartInstruments
                    ?? match.Groups["PartInstruments"].Value;
                // A null metadata field falls back to the matching group from the name, which is
                // an empty string when the group is absent.
                var partAbbreviations = fileMetadataModel.PartAbbreviations
                    ?? match.Groups["PartAbbreviations"].Value;

                // Find explicit number from name.
                var number = ExtractFirstNumber(partInstruments) ?? ExtractFirstNumber(partAbbreviations);
                // A designation is looked up only when no number was found. For "Violin 2" the
                // number is 2 and the designation is None.
                var designation = number is null
                    ? await DesignationFromNameAsync(sectionId.Value, partInstruments, partAbbreviations)
                    : PartDesignation.None;

                // A single part stands in for the whole file, so the print service receives the
                // same shape as a file that carries metadata.
                parts = [new PrintablePart(number, designation, [Guid.Empty], 0)];
            }

            // Section settings are resolved per part, so the section id and the part list both
            // shape the result.
            return await _printService.GetPartPrintSettingsAsync(sectionId.Value, parts);
        }

        /// <summary>
        /// Reads a designation from a name when the file carries no number: the part instruments
        /// against this section's names first, then the part abbreviations against this section's
        /// abbreviations, in English and every supported language.
        /// </summary>
        private async Task<PartDesignation> DesignationFromNameAsync(
            Guid sectionId, string? partInstruments, string? partAbbreviations)
        {
            // A short-lived context is used only for the two name queries and is disposed at the
            // end of the method.
            using var context = _contextFactory.CreateDbContext();
            var names = await context.SectionNames
                .Where(n => n.SectionId == sectionId).Select(n => n.Name).ToListAsync();
            var abbreviations = await context.SectionAbbreviations
                .Where(a => a.SectionId == sectionId).Select(a => a.Name).ToListAsync();

            // English first: it is the seeded local language, and a tie belongs to it.
            var codes = await _settingsService.ReadSettingAsync<string[]>(
                "LocalisationSettings.SupportedLanguages") ?? Array.Empty<string>();
            // Prepending and then Distinct keeps "en" exactly once and always first, even when the
            // setting also lists it. A missing setting leaves English as the only language.
            var languages = codes
                .Prepend("en")
                .Distinct()
                .Select(code => System.Globalization.CultureInfo.GetCultureInfo(code))
                .Select(culture => (culture, _designationPatterns.For(culture)))
                .ToList();

            // The instruments text is tested against section names and the abbreviations text
            // against section abbreviations; the second search runs only when the first finds
            // None.
            var designation = DesignatedNames.Find(partInstruments, names, languages, false);
            return designation is not PartDesignation.None
                ? designation
                : DesignatedNames.Find(partAbbreviations, abbreviations, languages, true);
        }

        /// <summary>
        /// Arabic digits win over Roman numerals. "Horn 3 in F" gives 3, and Roman numerals are
        /// searched only when no digit is present.
        /// </summary>
        public static int? ExtractFirstNumber(string inputString)
        {
            var arabicNumber = ExtractFirstArabicNumber(inputString);
            if (arabicNumber.HasValue) return arabicNumber;

            return ExtractFirstRomanNumber(inputString);
        }

        private static int? ExtractFirstArabicNumber(string? inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString)) return null;

            var currentNumber = new StringBuilder();
            bool isAccumulatingNumber = false;
            
            // Only the first run of digits is collected. "1a2" gives 1 and "Part 12 b" gives 12. A
            // run too long for an int fails TryParse, so the method returns null and the caller
            // moves on to Roman numerals.
            foreach (char c in inputString)
            {
                if (NumberChars.Contains(c))
                {
                    currentNumber.Append(c);
                    isAccumulatingNumber = true;
                }
                else if (isAccumulatingNumber)
                {
                    // Finished accumulating a number, try to parse it
                    break;
                }
            }
            
            // Parse the accumulated number
            if (int.TryParse(currentNumber.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out int number))
            {
                return number;
            }
            return null;
        }

        private static int? ExtractFirstRomanNumber(string? inputString)
        {
            // Only the first numeral that Roman finds is tried; if it does not parse, the result
            // is null rather than a later match.
            string[] matches = Roman.FindRomanNumerals(inputString);
            int result = 0;
            if (matches.Length > 0 && Roman.TryParseRoman(matches[0], out result))
            {
                return result;
            }
            return null;
        }

        private async Task<Guid?> GetSectionIdAsync(FileMetadataModel fileMetadataModel, Match match)
        {
            // The current ensemble id scopes both the recorded-id check and the name-based
            // lookups.
            var ensembleId = await _currentEnsemble.GetIdAsync();

            // Only when this id actually belongs to the current ensemble, enabled and all —
            // a backed-up folder pulled from another computer carries some *other* ensemble's
            // id (or just a stale one), and trusting that over the name decides the wrong
            // output folder and print settings for a file named perfectly well. The name is
            // what survives the move, so the name wins then.
            if (fileMetadataModel?.SectionId is { } recorded)
            {
                // A context is opened only when metadata records a section id, and the check is a
                // single existence query.
                using var context = await _contextFactory.CreateDbContextAsync();
                if (await context.Sections.AnyAsync(s => s.Id == recorded
                                                      && s.IsEnabled
                                                      && s.EnsembleId == ensembleId))
                    return recorded;
            }

            // The metadata's part names are tried before the name's template groups. With NoMatch,
            // those groups are empty strings.
            var lookup = new SectionFromFileName(_contextFactory);
            return await lookup.FindAsync(
                       ensembleId,
                       fileMetadataModel?.PartInstruments,
                       fileMetadataModel?.PartAbbreviations)
                   ?? await lookup.FindAsync(
                       ensembleId,
                       match.Groups["PartInstruments"].Value,
                       match.Groups["PartAbbreviations"].Value);
        }

        private async Task<WorkModel> GetWorkDetailsFromFileAsync(FileMetadataModel fileMetadataModel, FileNameTemplateMatch nameMatch)
        {
            var match = nameMatch.Match;
            var workModel = new WorkModel();
            // Every work field follows the same rule: a non-null metadata value wins, and
            // otherwise the template group of the same property name is used, which is empty when
            // the template has no such group.
            workModel.ComposerFirstName = fileMetadataModel.ComposerFirstName 
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.ComposerFirstName)) ?? "";
            workModel.ComposerLastName = fileMetadataModel.ComposerLastName 
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.ComposerLastName)) ?? "";
            workModel.ArrangerFirstName = fileMetadataModel.ArrangerFirstName 
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.ArrangerFirstName)) ?? "";
            workModel.ArrangerLastName = fileMetadataModel.ArrangerLastName 
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.ArrangerLastName)) ?? "";
            workModel.OrchestratorFirstName = fileMetadataModel.OrchestratorFirstName 
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.OrchestratorFirstName)) ?? "";
            workModel.OrchestratorLastName = fileMetadataModel.OrchestratorLastName 
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.OrchestratorLastName)) ?? "";
            workModel.Title = fileMetadataModel.Title 
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.Title)) ?? "";
            workModel.Edition = fileMetadataModel.Edition 
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.Edition)) ?? "";
            workModel.WorkNumber = fileMetadataModel.WorkNumber
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.WorkNumber)) ?? "";
            workModel.Season = fileMetadataModel.Season
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.Season)) ?? "";
            workModel.Series = fileMetadataModel.Series
                ?? GetWorkPropertyFromFileName<string>(match, nameof(workModel.Series)) ?? "";

            // A filled name sets the flag; otherwise the matched template group decides, but
            // only when metadata carries neither name — metadata, when present, owns the component.
            bool hasOrchestratorFirstName = !string.IsNullOrWhiteSpace(workModel.OrchestratorFirstName);
            bool hasOrchestratorLastName = !string.IsNullOrWhiteSpace(workModel.OrchestratorLastName);
            // The name decides only when metadata has neither name at all. A template that matched
            // an arranger group with blank names still gives Yes when metadata is silent, but an
            // empty-string arranger name in metadata gives No.
            bool orchestratorFromName = nameMatch.HasOrchestrator
                && fileMetadataModel.OrchestratorFirstName is null
                && fileMetadataModel.OrchestratorLastName is null;
            Orchestrator hasOrchestrator = hasOrchestratorFirstName || hasOrchestratorLastName || orchestratorFromName
                ? Orchestrator.Yes : Orchestrator.No;

            bool hasArrangerFirstName = !string.IsNullOrWhiteSpace(workModel.ArrangerFirstName);
            bool hasArrangerLastName = !string.IsNullOrWhiteSpace(workModel.ArrangerLastName);
            bool arrangerFromName = nameMatch.HasArranger
                && fileMetadataModel.ArrangerFirstName is null
                && fileMetadataModel.ArrangerLastName is null;
            Arranger hasArranger = hasArrangerFirstName || hasArrangerLastName || arrangerFromName
                ? Arranger.Yes : Arranger.No;

            // The flags must never disagree with the names sitting next to them.
            workModel.HasArranger = hasArranger;
            workModel.HasOrchestrator = hasOrchestrator;

            return workModel;
        }

        private T? GetWorkPropertyFromFileName<T>(Match match, string propertyName)
        {
            // The group is looked up by the property's name, so template group names must match
            // WorkModel property names exactly.
            var value = match.Groups[propertyName].Value;
            if (value is null) return default;
            
            string typeName = typeof(T).Name;

            // Only the String arm runs for callers in this class, since they all ask for string.
            // The numeric and Boolean arms parse the group text and would throw on text that is
            // not a number or a Boolean.
            T? convertedValue = typeName switch
            {
                nameof(String) => (T?)Convert.ChangeType(value, typeof(T)),
                nameof(Int32) => (T?)Convert.ChangeType(int.Parse(value), typeof(T)),
                nameof(Double) => (T?)Convert.ChangeType(double.Parse(value), typeof(T)),
                nameof(Boolean) => (T?)Convert.ChangeType(bool.Parse(value), typeof(T)),
                _ => (T?)Convert.ChangeType(value, typeof(T))
            };

            return convertedValue;
        }

        /// <summary>
        /// Checks which files can be renamed.
        /// </summary>
        /// <param name="files">The files to be renamed.</param>
        /// <returns>
        /// The files that no longer exist on disk; empty if all files can be renamed.
        /// </returns>
        public List<FileModel> CanRename(ObservableCollection<FileModel> files)
        {
            // Only existence on disk is checked; a file that exists but is locked is still
            // reported as renamable.
            var cannotRename = new List<FileModel>();
            foreach (var file in files)
            {
                if (!System.IO.File.Exists(file.FullFileName))
                {
                    cannotRename.Add(file);
                }
            }

            return cannotRename;
        }

        public async Task RenameFilesAsync(ObservableCollection<FileModel> files, ObservableCollection<FileNameAndMetadataModel> newFiles, ObservableCollection<FileModel> injectedFiles, WorkModel work, IProgress<ProgressReportModel> progress, int startIndex = 0)
        {
            // One report object is reused and mutated throughout, starting at startIndex so a
            // resumed run shows the progress already made.
            ProgressReportModel report = new ProgressReportModel();
            report.ProgressIncrement = startIndex;
            report.ProgressMax = files.Count;
            report.CurrentStage = "Renaming Files...";
            progress.Report(report);

            if (startIndex == 0) //only clear the list if we are starting from the beginning
            {
                injectedFiles.Clear();
            }

            // newFiles must line up with files by index and hold at least as many items.
            for (int i = startIndex; i < files.Count; i++)
            {
                // Only the base name changes: the directory and the original extension are kept,
                // so a file "a.pdf" with the new name "b" becomes "b.pdf" in the same folder.
                string newFileName = Path.Combine(files[i].FilePath, newFiles[i].FileName + files[i].FileExtension);
                try
                {
                    // Each failure is rethrown carrying the index i, so files before i are already
                    // renamed and can be moved back with UndoFileRenamingAsync(i). For example, a
                    // failure on the fourth file carries 3, and undo then restores indices 0 to 2.
                    FileAccessRetry.MoveFile(files[i].FullFileName, newFileName);
                }
                catch (IOException ex) when (FileProblems.IsHeld(ex)) // Locked and in use
                {
                    throw new FileNamingIOException(i, "File open in another program", ex);
                }
                catch (LockedFileException ex) // Locked and *not* in use
                {
                    throw new FileNamingIOException(i, "File locked in Finder", ex);
                }

                FileModel fileModel;
                // The extension check ignores case, so ".PDF" files also get a PDF model.
                if (files[i].FileExtension.ToLower().Equals(".pdf"))
                {
                    fileModel = new PDFFileModel(newFileName);
                }
                else
                {
                    fileModel = new FileModel(newFileName);
                }
                // The password is carried over so the renamed file can be opened for the page and
                // metadata steps below.
                fileModel.Password = files[i].Password;

                _pdfInitialisationService.InitialisePages(fileModel);

                // The new metadata is written before the file is read back, so the populate step
                // sees the values just generated and not the old ones.
                _metadataService.WriteMetadataProperties(newFiles[i].Metadata, fileModel);

                await PopulatePropertiesAndSetPrintDefaultsAsync(fileModel);

                // New models go into injectedFiles and files is left untouched, so files[j] keeps
                // each original path for undo.
                fileModel.IsSelected = true;
                injectedFiles.Add(fileModel);
                
                //update the progress
                report.ProgressIncrement = i + 1;
                // Progress counts files completed, so after index i it shows i + 1.
                progress.Report(report);

                // Give the UI time to refresh
                await Task.Delay(1);
            }
        }

        public async Task UndoFileRenamingAsync(
            ObservableCollection<FileModel> files,
            ObservableCollection<FileNameAndMetadataModel> newFiles,
            int i,
            ProgressReportModel report,
            IProgress<ProgressReportModel> progress,
            IReadOnlyCollection<int>? skipped = null)
        {
            // Moves every file before index `i` back to its original name, skipping the ones in
            // `skipped`, which were never renamed and so have nothing at their new paths to move.
            for (int j = 0; j < i; j++)
            {
                // A null skipped set skips nothing.
                if (skipped?.Contains(j) == true)
                    continue;

                // The new path is rebuilt exactly as RenameFilesAsync built it, so files and
                // newFiles must be unchanged since the rename.
                string earlierFileName = Path.Combine(files[j].FilePath, newFiles[j].FileName + files[j].FileExtension);
                string originalFileName = files[j].FullFileName;

                // Moves back from the new path to the path files[j] still holds.
                FileAccessRetry.MoveFile(earlierFileName, originalFileName);

                // Each restored file steps the shared report back by one, undoing the increment
                // the rename made.
                report.ProgressIncrement--;
                progress.Report(report);

                // Give the UI time to refresh
                await Task.Delay(1);
            }
        }

        /// <summary>
        /// How many candidate names a duplicate may try before giving up — generous enough that
        /// no sensible run ever scans the whole range.
        /// </summary>
        private const int MaxDuplicateNameScans = 10000;

        /// <summary>
        /// Matches a file name that already ends in "-Copy" or "-Copy(n)".
        /// </summary>
        private static readonly Regex CopySuffixRegex = new(
            @"^(?<base>.+?)-Copy(?:\((?<n>\d+)\))?$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Duplicates a file by copying it in place with a collision-free name — same base name,
        /// then "-Copy", then "-Copy(1)", "-Copy(2)", … — and inserts the copy straight after the
        /// original so nothing else moves.
        /// </summary>
        /// <remarks>
        /// The copy carries the original's metadata unchanged; its properties and print defaults
        /// are then read back from it like for any other file.
        /// </remarks>
        public async Task DuplicateFileAsync(FileModel fileModel, ObservableCollection<FileModel> files)
        {
            // The name is chosen before copying, so the copy never overwrites an existing file
            // found by that check.
            string newFileName = GetNextAvailableDuplicateFilePath(fileModel);

            // Copy rather than rename: the original stays exactly where it is and everything it
            // carried comes across with it, then the clone takes the next free name.
            FileAccessRetry.CopyFile(fileModel.FullFileName, newFileName);
            // The copy is always modelled as a PDF file and shares the original's password.
            FileModel newFileModel = new PDFFileModel(newFileName) { Password = fileModel.Password };

            _pdfInitialisationService.InitialisePages(newFileModel);

            await PopulatePropertiesAndSetPrintDefaultsAsync(newFileModel);

            // Insert directly after the original rather than appending, so the duplicate appears where
            // the user just picked it rather than jumping out of sight at the end of the list.
            int index = files.IndexOf(fileModel);
            // Inserted straight after the original, so every other file keeps its relative
            // position.
            files.Insert(index + 1, newFileModel);
        }

        /// <summary>
        /// Finds the first free name for a duplicate of the given file: the base name with "-Copy"
        /// appended, then, if that is taken, "-Copy(n)" — keeping the same directory and extension as
        /// the original. A base that is already a copy of something continues *that* group's
        /// numbering, so duplicating "sample-Copy(3).pdf" yields "sample-Copy(4).pdf", never
        /// "sample-Copy(3)-Copy.pdf".
        /// </summary>
        private static string GetNextAvailableDuplicateFilePath(FileModel fileModel, int maxAttempts = MaxDuplicateNameScans)
        {
            // Directory, name and extension are trimmed before the candidate paths are built.
            string directory = fileModel.FilePath.Trim();
            string originalFileName = fileModel.FileName.Trim();
            string extension = fileModel.FileExtension.Trim();

            // A "-Copy"/"-Copy(n)" suffix means this file is already a duplicate: scan the
            // *group's* name space rather than nesting another suffix inside it.
            string lineageName = originalFileName;
            int? firstFreeNumber = null;
            bool firstNameTaken = true;
            Match copySuffix = CopySuffixRegex.Match(originalFileName);
            if (copySuffix.Success)
            {
                // The regex base is lazy, so "sample-Copy(3)" splits into "sample" and "3".
                // Matching ignores case, so "sample-copy" is also treated as a copy.
                lineageName = copySuffix.Groups["base"].Value;
                Group number = copySuffix.Groups["n"];

                // A bare "-Copy" is number 0, so the first candidate is "-Copy(1)";
                // "-Copy(41)" begins the scan at 42.
                firstFreeNumber = number.Success
                    ? int.Parse(number.Value, CultureInfo.InvariantCulture) + 1
                    : 1;
                firstNameTaken = false;
            }

            // Trace for "sample.pdf" when "sample-Copy.pdf" and "sample-Copy(1).pdf" exist:
            // attempt 0 tries "-Copy", attempt 1 tries "-Copy(1)", and attempt 2 returns
            // "sample-Copy(2).pdf".
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                // First candidate: the lineage's own name plus plain "-Copy". Subsequent
                // candidates carry the lowest free number: "-Copy(1)", "-Copy(2)", …
                string suffix = firstNameTaken
                    ? lineageName + "-Copy"
                    : lineageName + "-Copy(" + firstFreeNumber!.Value.ToString(CultureInfo.InvariantCulture) + ")";

                string candidate = Path.Combine(directory, suffix + extension);
                if (!File.Exists(candidate))
                {
                    return candidate;
                }

                // Only a plain file's first clash lands here, moving from the bare "-Copy" to
                // "(1)". Every later clash just counts up by one.
                if (firstNameTaken && firstFreeNumber is null)
                {
                    // A genuine new duplicate clashed: count up from (1) from now on.
                    firstFreeNumber = 1;
                }
                else
                {
                    firstFreeNumber = (firstFreeNumber ?? 0) + 1;
                }
                firstNameTaken = false;
            }

            // After maxAttempts taken names, the method gives up with an IOException instead of
            // looping forever.
            throw new IOException($"Unable to find an available duplicate name after {maxAttempts} attempts for base '{originalFileName}{extension}'.");
        }
    }
}
