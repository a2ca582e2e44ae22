using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Conversion;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Metadata;
using rallezo.Services.Metadata.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Pdf.Exceptions;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Progress.Models;
using rallezo.Services.Settings;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace rallezo.Services.FileNaming
{
    /// <summary>
    /// The "top level" service of the application.
    /// 
    /// Few services use this service.
    /// This service just operates on a collections of files independent of the application state (as consumed
    /// from other services).
    /// </summary>
    public class FileService(IDbContextFactory<ApplicationDbContext> contextFactory,
                             ISettingsService settingsService,
                             IFileNameComponentService fileNameComponentService,
                             IPrintService printService,
                             IInstrumentsService instrumentsService,
                             IMetadataService metadataService,
                             IPdfInitialisationService pdfInitialisationService) : IFileService
    {
        private IDbContextFactory<ApplicationDbContext> _contextFactory = contextFactory;

        private readonly ISettingsService _settingsService = settingsService;
        private readonly IFileNameComponentService _fileNameComponentService = fileNameComponentService;
        private readonly IPrintService _printService = printService;
        private readonly IInstrumentsService _instrumentsService = instrumentsService;
        private readonly IMetadataService _metadataService = metadataService;
        private readonly IPdfInitialisationService _pdfInitialisationService = pdfInitialisationService;

        #region Is Template String Component Required
        /// <summary>
        /// Checks if an individual component is required by
        ///   1)  Getting the components in the template string at the time this method is called
        ///   2)  Checking if the given component name is in the template string
        /// </summary>
        /// <param name="componentName"></param>
        /// <param name="hasArranger"></param>
        /// <param name="hasOrchestrator"></param>
        /// <returns></returns>
        public async Task<bool> IsComponentRequiredAsync(string componentName, Arranger arranger, Orchestrator orchestrator)
        {
            bool hasArranger = arranger == Arranger.Arranged;
            bool hasOrchestrator = orchestrator == Orchestrator.Orchestrated;
            return await IsComponentRequiredAsync(componentName, hasArranger, hasOrchestrator);
        }
        /// <summary>
        /// Checks if an individual component is required by
        ///   1)  Getting the components in the template string at the time this method is called
        ///   2)  Checking if the given component name is in the template string
        /// </summary>
        /// <param name="componentName"></param>
        /// <param name="hasArranger"></param>
        /// <param name="hasOrchestrator"></param>
        /// <returns></returns>
        public async Task<bool> IsComponentRequiredAsync(string componentName, bool hasArranger, bool hasOrchestrator)
        {
            string templateString = await GetTemplateString(hasArranger, hasOrchestrator);
            // This is a plain substring test on the built template, so a component that was cut
            // out for a work with no arranger or orchestrator reports as not required.
            return templateString.Contains("<" + componentName + ">");
        }
        #endregion Is Template String Required
        #region Get Template String
        /// <summary>
        /// Gets the current template string using the checked file name components
        /// </summary>
        /// <param name="hasArranger"></param>
        /// <param name="hasOrchestrator"></param>
        /// <returns>The current template string</returns>
        public async Task<string> GetTemplateString(bool hasArranger, bool hasOrchestrator)
        {
            IEnumerable<FileNameComponentModel> inUseFileNameComponents = await _fileNameComponentService.GetInUseFileNameComponents();

            FileNameComponentModel arrText = await _settingsService.ReadSettingAsync<FileNameComponentModel>
                ("FileSettings.ArrText");
            FileNameComponentModel orchText = await _settingsService.ReadSettingAsync<FileNameComponentModel>
                ("FileSettings.OrchText");

            // Within ArrOrch, the name says what is removed. Arranger only removes the
            // orchestrator items (OrchNeither), and orchestrator only removes the arranger items
            // (ArrNeither).
            if (hasArranger & hasOrchestrator)
            {
                return BuildComponentString(inUseFileNameComponents, ArrOrch.Both, arrText, orchText);
            }

            if (hasArranger)
            {
                return BuildComponentString(inUseFileNameComponents, ArrOrch.OrchNeither, arrText, orchText);
            }

            if (hasOrchestrator)
            {
                return BuildComponentString(inUseFileNameComponents, ArrOrch.ArrNeither, arrText, orchText);
            }
            return BuildComponentString(inUseFileNameComponents, ArrOrch.Neither, arrText, orchText);
        }

        public async Task<string> GetTemplateString(WorkModel work)
        {
            bool hasArranger = work.HasArranger == Arranger.Arranged;
            bool hasOrchestrator = work.HasOrchestrator == Orchestrator.Orchestrated;
            return await GetTemplateString(hasArranger, hasOrchestrator);
        }

        /// <summary>
        /// Uses the file name to determine it's template string
        /// 
        /// This method is needed when the file has been generated outside of the application,
        /// and we do not have a work instance as a reference
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public async Task<string> GetTemplateString(IFile file)
        {
            FileNameComponentModel arrText = await _settingsService.ReadSettingAsync<FileNameComponentModel>("FileSettings.ArrText");
            FileNameComponentModel orchText = await _settingsService.ReadSettingAsync<FileNameComponentModel>("FileSettings.OrchText");

            // Detects arranger or orchestrator only from the label text being present anywhere in
            // the file name, so a title that happens to contain the label also counts.
            bool hasArranger = arrText.DisplayText != null ? file.FileName.Contains(arrText.DisplayText) : false;
            bool hasOrchestrator = orchText.DisplayText != null ? file.FileName.Contains(orchText.DisplayText) : false;
            return await GetTemplateString(hasArranger, hasOrchestrator);
        }

        public string BuildComponentString(IEnumerable<IFileNameComponent> components, ArrOrch type, FileNameComponentModel arrText, FileNameComponentModel orchText)
        {
            string output = "";
            foreach (IFileNameComponent c in components)
            {
                output += c.Token;
            }

            switch (type)
            {
                case ArrOrch.Both:
                    break;
                case ArrOrch.ArrNeither:
                    output = RemoveArrOrchBetweenMatter(output, ArrOrch.ArrNeither, arrText, orchText);
                    break;
                case ArrOrch.OrchNeither:
                    output = RemoveArrOrchBetweenMatter(output, ArrOrch.OrchNeither, arrText, orchText);
                    break;
                case ArrOrch.Neither:
                    output = RemoveArrOrchBetweenMatter(output, ArrOrch.Neither, arrText, orchText);
                    break;
            }
            return output;
        }
        private string RemoveArrOrchBetweenMatter(string Input, ArrOrch type, FileNameComponentModel arrText, FileNameComponentModel orchText)
        {
            if (Input == null || arrText.Token == null || orchText.Token == null)
            {
                return null;
            }

            string output = "";
            List<string> itemsToCheck = new List<string>();

            switch (type)
            {
                case ArrOrch.Both:
                    break;

                case ArrOrch.ArrNeither:
                    itemsToCheck.Add(arrText.Token);
                    itemsToCheck.Add("<ArrangerFirstName>");
                    itemsToCheck.Add("<ArrangerLastName>");

                    output = DoArrOrchRemoval(Input, itemsToCheck);
                    break;

                case ArrOrch.OrchNeither:
                    itemsToCheck.Add(orchText.Token);
                    itemsToCheck.Add("<OrchestratorFirstName>");
                    itemsToCheck.Add("<OrchestratorLastName>");

                    output = DoArrOrchRemoval(Input, itemsToCheck);
                    break;

                case ArrOrch.Neither:
                    itemsToCheck.Add(arrText.Token);
                    itemsToCheck.Add(orchText.Token);
                    itemsToCheck.Add("<ArrangerFirstName>");
                    itemsToCheck.Add("<ArrangerLastName>");
                    itemsToCheck.Add("<OrchestratorFirstName>");
                    itemsToCheck.Add("<OrchestratorLastName>");

                    output = DoArrOrchRemoval(Input, itemsToCheck);
                    break;
            }
            // When the case is Both, output stays "" and an empty template string is returned.
            // BuildComponentString never calls this method with Both.
            return RemoveDoublePunctuation(output);
        }
        private string RemoveDoublePunctuation(string Input)
        {
            var punctuation = GetPunctuation();
            foreach (var p in punctuation)
            {
                // The loop runs until no doubled token, or token pair split by one space, is left,
                // so a run of three collapses as well, e.g. "---" becomes "-". Punctuation is
                // taken in list order, so a space pair is shrunk before "-" pairs.
                while (Input.Contains(p.Token + p.Token) || Input.Contains(p.Token + " " + p.Token))
                {
                    Input = Input.Replace(p.Token + p.Token, p.Token).Replace(p.Token + " " + p.Token, p.Token);
                }
            }
            return Input;
        }
        private string DoArrOrchRemoval(string Input, List<string> ItemsToCheck)
        {
            string output;
            List<(int, string)> foundIndices = new List<(int, string)>();
            foreach (string s in ItemsToCheck)
            {
                if (Input.IndexOf(s) != -1)
                {
                    foundIndices.Add((Input.IndexOf(s), s));
                }
            }
            // The tuples sort by index first, so First() and Last() are the leftmost and rightmost
            // matches in the template.
            foundIndices.Sort();
            if (foundIndices.Count > 0)
            {
                // Cuts everything from the earliest found item to the end of the last one in a
                // single span, so any literal text between them goes too. For example, in "<Title>
                // - <ArrText> <ArrangerLastName> - <PartInstruments>" with ArrNeither, the span
                // runs from ArrText through ArrangerLastName. This leaves " -  - ", which
                // RemoveDoublePunctuation then shrinks.
                output = Input.Replace(Input.Substring(foundIndices.First().Item1, (foundIndices.Last().Item1 - foundIndices.First().Item1) + foundIndices.Last().Item2.Length), "");
            }
            else
            {
                output = Input;
            }
            return output;
        }

        public IEnumerable<FileNameComponentModel> GetPunctuation()
        {
            List<FileNameComponentModel> Output = new List<FileNameComponentModel>();
            string[] Punctuation = { " ", ",", ".", "-", "_", "|", "!", "=", "+", "*", "^", "%", "(", ")", "[", "]", "{", "}" };
            foreach (string p in Punctuation)
            {
                string DisplayText = p == " " ? "Space" : p;
                Output.Add(new FileNameComponentModel(DisplayText, p, true));
            }
            return Output;

        }

        #endregion
        #region Get New Files
        public async Task<IEnumerable<FileNameAndMetadataModel>> GetNewFiles(IEnumerable<PlayerModel> players, WorkModel work)
        {
            List<FileNameAndMetadataModel> newFiles = [];
            List<PlayerModel> playersList = players.ToList();

            string templateString = await GetTemplateString(work);

            FileNameComponentModel arrText = await _settingsService.ReadSettingAsync<FileNameComponentModel>
                ("FileSettings.ArrText");
            FileNameComponentModel orchText = await _settingsService.ReadSettingAsync<FileNameComponentModel>
                ("FileSettings.OrchText");

            FileNameNumberStyle sectionNumberStyle = await _settingsService.ReadSettingAsync<FileNameNumberStyle>("FileSettings.SectionNumberStyle");
            FileNameNumberStyle playerWithinOrchestraNumberStyle = await _settingsService.ReadSettingAsync<FileNameNumberStyle>
                ("FileSettings.PlayerWithinOrchestraNumberStyle");
            FileNameNumberStyle playerWithinSectionNumberStyle = await _settingsService.ReadSettingAsync<FileNameNumberStyle>
                ("FileSettings.PlayerWithinSectionNumberStyle");

            foreach (PlayerModel p in playersList)
            {
                FileNameAndMetadataModel fileNameAndMetadataModel = new FileNameAndMetadataModel();
                fileNameAndMetadataModel.FileName = this.ReplaceComponents(templateString, work, p, arrText, orchText,
                    sectionNumberStyle, playerWithinOrchestraNumberStyle, playerWithinSectionNumberStyle);

                fileNameAndMetadataModel.Metadata.ComposerFirstName = work.ComposerFirstName;
                fileNameAndMetadataModel.Metadata.ComposerLastName = work.ComposerLastName;

                fileNameAndMetadataModel.Metadata.ArrangerFirstName = work.ArrangerFirstName;
                fileNameAndMetadataModel.Metadata.ArrangerLastName = work.ArrangerLastName;

                fileNameAndMetadataModel.Metadata.OrchestratorFirstName = work.OrchestratorFirstName;
                fileNameAndMetadataModel.Metadata.OrchestratorLastName = work.OrchestratorLastName;

                fileNameAndMetadataModel.Metadata.Title = work.Title;
                fileNameAndMetadataModel.Metadata.Edition = work.Edition;
                fileNameAndMetadataModel.Metadata.PlayerWithinOrchestraIndex = p.PlayerWithinOrchestraIndex;
                fileNameAndMetadataModel.Metadata.PlayerWithinSectionIndex = p.PlayerWithinSectionIndex;

                fileNameAndMetadataModel.Metadata.SectionWithinOrchestraIndex = p.Section.SectionWithinOrchestraIndex;
                fileNameAndMetadataModel.Metadata.PartInstruments = p.PartInstruments;
                fileNameAndMetadataModel.Metadata.PartAbbreviations = p.PartAbbreviations;
                fileNameAndMetadataModel.Metadata.SectionId = p.Section.Id;

                fileNameAndMetadataModel.Metadata.WorkNumber = work.WorkNumber;
                fileNameAndMetadataModel.Metadata.Season = work.Season;
                fileNameAndMetadataModel.Metadata.Series = work.Series;

                newFiles.Add(fileNameAndMetadataModel);
            }

            return newFiles;
        }
        #endregion Get New Files
        #region Replace components
        /// <summary>
        /// Replaces the components in the input matter
        /// 
        /// This method is really only used in the tests
        /// </summary>
        /// <param name="input"></param>
        /// <param name="work"></param>
        /// <param name="player"></param>
        /// <returns></returns>
        public async Task<string> ReplaceComponents(string input, WorkModel work, PlayerModel player)
        {
            FileNameComponentModel arrText = await _settingsService.ReadSettingAsync<FileNameComponentModel>
                ("FileSettings.ArrText");
            FileNameComponentModel orchText = await _settingsService.ReadSettingAsync<FileNameComponentModel>
                ("FileSettings.OrchText");

            FileNameNumberStyle sectionNumberStyle = await _settingsService.ReadSettingAsync<FileNameNumberStyle>("FileSettings.SectionNumberStyle");
            FileNameNumberStyle playerWithinOrchestraNumberStyle = await _settingsService.ReadSettingAsync<FileNameNumberStyle>
                ("FileSettings.PlayerWithinOrchestraNumberStyle");
            FileNameNumberStyle playerWithinSectionNumberStyle = await _settingsService.ReadSettingAsync<FileNameNumberStyle>
                ("FileSettings.PlayerWithinSectionNumberStyle");

            return ReplaceComponents(input, work, player, arrText, orchText,
                    sectionNumberStyle, playerWithinOrchestraNumberStyle, playerWithinSectionNumberStyle);
        }

        public string ReplaceComponents(string input, WorkModel work, PlayerModel player,
                                        FileNameComponentModel arrText, FileNameComponentModel orchText,
                                        FileNameNumberStyle sectionNumberStyle,
                                        FileNameNumberStyle playerWithinOrchestraNumberStyle,
                                        FileNameNumberStyle playerWithinSectionNumerStyle)
        {
            // Returns "" rather than throwing when a label token, the work, the player or the
            // input is missing. Callers then get an empty file name.
            if (arrText is null || arrText.Token is null ||
                orchText is null || orchText.Token is null ||
                work is null || player is null ||
                input is null)
            {
                return "";
            }

            // The number-style tokens must be rewritten before the property replacement below.
            // That way the padded, letter or continuing variants are filled from the player or
            // section property with that exact name.
            input = ZeroPadSectionNumberIfRequired(input, sectionNumberStyle);
            input = ZeroPadPlayerWithinOrchestraNumberIfRequired(input, playerWithinOrchestraNumberStyle);
            input = ZeroPadPlayerWithinSectionNumberIfRequired(input, playerWithinSectionNumerStyle);

            // Work, then section, then player replacement: a placeholder filled by an earlier step
            // is no longer there for a later one. The labels are swapped last because the ArrLabel
            // and OrchLabel work properties are excluded from the work pass.
            input = ReplaceWorkComponents(input, work);
            input = ReplaceSectionComponents(input, player.Section);
            input = ReplacePlayerComponents(input, player);

            input = input.Replace(orchText.Token, orchText.DisplayText);
            input = input.Replace(arrText.Token, arrText.DisplayText);

            return input;
        }

        private string ZeroPadSectionNumberIfRequired(string input, FileNameNumberStyle sectionNumberStyle)
        {
            return sectionNumberStyle switch
            {
                FileNameNumberStyle.ZeroPadded => input.Replace("<SectionWithinOrchestraNumber>", "<SectionWithinOrchestraNumberWith0Padding>"),
                FileNameNumberStyle.Letters => input.Replace("<SectionWithinOrchestraNumber>", "<SectionWithinOrchestraNumberLetters>"),
                FileNameNumberStyle.LettersContinuing => input.Replace("<SectionWithinOrchestraNumber>", "<SectionWithinOrchestraNumberLettersWithZContinuing>"),
                _ => input,
            };
        }
        private string ZeroPadPlayerWithinOrchestraNumberIfRequired(string input, FileNameNumberStyle playerWithinOrchestraNumberStyle)
        {
            return playerWithinOrchestraNumberStyle switch
            {
                FileNameNumberStyle.ZeroPadded => input.Replace("<PlayerWithinOrchestraNumber>", "<PlayerWithinOrchestraNumberWith0Padding>"),
                FileNameNumberStyle.Letters => input.Replace("<PlayerWithinOrchestraNumber>", "<PlayerWithinOrchestraNumberLetters>"),
                FileNameNumberStyle.LettersContinuing => input.Replace("<PlayerWithinOrchestraNumber>", "<PlayerWithinOrchestraNumberLettersWithZContinuing>"),
                _ => input,
            };
        }
        private string ZeroPadPlayerWithinSectionNumberIfRequired(string input, FileNameNumberStyle playerWithinSectionNumberStyle)
        {
            return playerWithinSectionNumberStyle switch
            {
                FileNameNumberStyle.ZeroPadded => input.Replace("<PlayerWithinSectionNumber>", "<PlayerWithinSectionNumberWith0Padding>"),
                FileNameNumberStyle.Letters => input.Replace("<PlayerWithinSectionNumber>", "<PlayerWithinSectionNumberLetters>"),
                FileNameNumberStyle.LettersContinuing => input.Replace("<PlayerWithinSectionNumber>", "<PlayerWithinSectionNumberLettersWithZContinuing>"),
                _ => input,
            };
        }

        /// <summary>
        /// Replaces the file name components with the work properties.
        /// 
        /// Note that Component properties need to match with the 
        /// component names in StringComponents.
        /// 
        /// E.g. ComposerFirstName corresponds to <ComposerFirstName>.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="work"></param>
        /// <param name="input"></param>
        /// <param name="work"></param>
        /// <param name="replaceWithEmptyString">
        ///  This should be set to true whenever we exclude any part of the file name in the UI, so that we can
        ///  use the updated file name in the UI.
        /// 
        ///  E.g. excluding the number of the work on the first page when we print, using the <WorkNumber> component
        /// </param>
        /// <returns></returns>
        public string ReplaceWorkComponents(string input, WorkModel work, bool replaceWithEmptyString = false)
        {
            return ReplaceWorkComponents(input, work, ["OrchLabel", "ArrLabel"], replaceWithEmptyString);
        }

        /// <summary>
        /// Replaces the file name components with the work properties.
        /// 
        /// Note that Component properties need to match with the 
        /// component names in StringComponents.
        /// 
        /// E.g. ComposerFirstName corresponds to <ComposerFirstName>.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="work"></param>
        /// <param name="excludedProperties">
        ///     We need this to exclude the labels, as these are determined by the presence or not of the arr or orch fields. 
        ///     All other properties are collected here, so we don't have to filter out the non-label properties: everything 
        ///     before the last '_' in the name
        /// </param>
        /// <param name="input"></param>
        /// <param name="work"></param>
        /// <param name="replaceWithEmptyString">
        ///  This should be set to true whenever we exclude any part of the file name in the UI, so that we can
        ///  use the updated file name in the UI.
        /// 
        ///  E.g. excluding the number of the work on the first page when we print, using the <WorkNumber> component
        /// </param>
        /// <returns></returns>
        public string ReplaceWorkComponents(string input, WorkModel work, IEnumerable<string> excludedProperties, bool replaceWithEmptyString = false)
        {
            // This relies on reflection, so every public string property of the work is a possible
            // "<PropertyName>" component. Renaming a property renames its component.
            var workProperties = work.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo p in workProperties)
            {
                if (p.PropertyType == typeof(string) && !excludedProperties.Contains(p.Name))
                {
                    string? currentWorkPropertyValue = (string?)work.GetType().GetProperty(p.Name)?.GetValue(work);
                    // By default a null or whitespace value leaves its "<Name>" placeholder in the
                    // output. Only replaceWithEmptyString removes it.
                    if (replaceWithEmptyString || !string.IsNullOrWhiteSpace(currentWorkPropertyValue))
                    {
                        input = input.Replace("<" + p.Name + ">", currentWorkPropertyValue ?? "");
                    }
                }
            }
            return input;
        }
        /// <summary>
        /// Replaces the file name components with the section properties
        /// 
        /// Note that Component properties need to match with the 
        /// component names in StringComponents.
        /// 
        /// E.g. "<SectionName>" corresponds to StringComponents.SectionName.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="section"></param>
        /// <returns></returns>
        private string ReplaceSectionComponents(string Input, SectionModel section)
        {
            var sectionProperties = section.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo p in sectionProperties)
            {
                if (p.PropertyType == typeof(string))
                {
                    object? o = section.GetType().GetProperty(p.Name)?.GetValue(section);
                    // Null section or player values leave their placeholders in place. Non-string
                    // properties are never replaced.
                    if (o != null)
                    {
                        Input = Input.Replace("<" + p.Name + ">", o.ToString());
                    }
                }
            }
            return Input;
        }
        /// <summary>
        /// Replaces the file name components with the player properties
        /// 
        /// Note that Component properties need to match with the 
        /// component names in StringComponents.
        /// 
        /// E.g. "<ComposerFirstName>" corresponds to StringComponents.ComposerFirstName.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="player"></param>
        /// <returns></returns>
        private string ReplacePlayerComponents(string Input, PlayerModel player)
        {
            var playerProperties = player.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo p in playerProperties)
            {
                if (p.PropertyType == typeof(string))
                {
                    object? o = player.GetType().GetProperty(p.Name)?.GetValue(player);
                    if (o != null)
                    {
                        Input = Input.Replace("<" + p.Name + ">", o.ToString());
                    }
                }
            }
            return Input;
        }
        #endregion
        #region Get part instruments/abbreviations, name & number
        /// <summary>
        /// Gets the part instruments from the part instruments property if populated.
        /// 
        /// If not, it parses the part abbreviations in the file name and converts
        /// them to full instrument names
        /// 
        /// This method is responsible for acquiring the instruments of the part.
        /// 
        /// We can rename a file by removing the working out of the instruments in the file name.
        /// 
        /// Then this method returns the instruments from this file model
        /// 
        /// The caller of this method should then come back to this method, once they have the
        /// file's instruments available, if want to replace the file's part instruments with
        /// the values with concrete instruments.
        /// 
        /// i.e. Making replacements '4,2' with '4 Trp, 2 Trp', or 'xyz3' to 'xyz3 Hn'
        /// </summary>
        /// <param name="file"></param>
        /// <returns>The updated part instruments</returns>
        public async Task<string> GetPartInstrumentsFromFileAsync(IFile file)
        {
            // A value that is already set on the file wins. Otherwise metadata is used, then the
            // name's PartInstruments group, and only then are abbreviations converted to full
            // names.
            if (!string.IsNullOrWhiteSpace(file.PartInstruments))
            {
                return file.PartInstruments;
            }

            Match match = await GetMatchAsync(file);
            FileMetadataModel fileMetadataModel = _metadataService.ReadMetadataProperties(file);
            return await GetPartInstrumentsFromFileAsync(fileMetadataModel, match);
        }

        private async Task<string> GetPartInstrumentsFromFileAsync(FileMetadataModel fileMetadataModel, Match match)
        {
            string partInstruments = fileMetadataModel.PartInstruments;
            // A non-null value from metadata is returned as is, even when it is empty, and is not
            // normalised. Only values parsed from the file name go through NormalizeSpaces.
            if (partInstruments != null)
            {
                return partInstruments;
            }

            partInstruments = match.Groups["PartInstruments"].Value;
            if (!string.IsNullOrWhiteSpace(partInstruments))
            {
                return NormalizeSpaces(partInstruments);
            }

            string partAbbreviations = match.Groups["PartAbbreviations"].Value;

            partInstruments = await ConvertAbbreviationsToFullNames(partAbbreviations);
            return NormalizeSpaces(partInstruments);
        }

        private async Task<string> GetPartAbbreviationsFromFileAsync(FileMetadataModel fileMetadataModel, Match match)
        {
            string partAbbreviations = fileMetadataModel.PartAbbreviations;
            if (partAbbreviations != null)
            {
                return partAbbreviations;
            }

            partAbbreviations = match.Groups["PartAbbreviations"].Value;
            if (!string.IsNullOrWhiteSpace(partAbbreviations))
            {
                return NormalizeSpaces(partAbbreviations);
            }

            string partInstruments = match.Groups["PartInstruments"].Value;

            partAbbreviations = await ConvertFullNamesToAbbreviations(partInstruments);
            return NormalizeSpaces(partAbbreviations);
        }
        /// <summary>
        /// Removes any leading & trailing space, and then 
        /// normalises whitespace
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public string NormalizeSpaces(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return input;
            }

            // Replace all underscores and hyphens with a single space
            string spacedOutInstrumentsString = input.Replace('_', ' ').Replace('-', ' ');

            // But just in case we get some double spaces, replace them with a single space
            spacedOutInstrumentsString = Regex.Replace(spacedOutInstrumentsString, @"\s+", " ");

            var trimmedInstrumentsString = spacedOutInstrumentsString.Trim();
            return trimmedInstrumentsString;
        }

        /// <summary>
        /// Converts the part abbreviations to part instruments
        /// </summary>
        /// <param name="partAbbreviations"></param>
        /// <returns></returns>
        public async Task<string> ConvertAbbreviationsToFullNames(string partAbbreviations)
        {
            Dictionary<string, string> instrumentNameByAbbreviations = await _instrumentsService.GetInstrumentNameByAbbreviations();
            // Longest keys are tried first, so a longer abbreviation is replaced before a shorter
            // one that is its prefix could split it. A full name put in by an earlier pass can
            // still be matched by a later, shorter key.
            var abbreviations = instrumentNameByAbbreviations.Keys.OrderByDescending(a => a.Length);

            string result = partAbbreviations;

            foreach (var abbreviation in abbreviations)
            {
                // Prevents matching "Fl" inside another word like "Pflug"
                string pattern = @"(?<![a-zA-Z])" + Regex.Escape(abbreviation) + @"(?![a-zA-Z])";
                result = Regex.Replace(
                    result,
                    pattern,
                    instrumentNameByAbbreviations[abbreviation],
                    RegexOptions.IgnoreCase);
            }

            return result;
        }

        /// <summary>
        /// Converts the part instruments to part abbreviations
        /// </summary>
        /// <param name="partInstruments"></param>
        /// <returns></returns>
        public async Task<string> ConvertFullNamesToAbbreviations(string partInstruments)
        {
            Dictionary<string, string> abbreviationByInstrumentNames = await _instrumentsService.GetAbbreviationByInstrumentNames();
            var namesOfInstruments = abbreviationByInstrumentNames.Keys.OrderByDescending(a => a.Length);

            string result = NormalizeSpaces(partInstruments);

            foreach (var nameOfInstrument in namesOfInstruments)
            {
                // Prevents matching "Fl" inside another word like "Pflug"
                string pattern = @"(?<![a-zA-Z])" + Regex.Escape(nameOfInstrument) + @"(?![a-zA-Z])";
                result = Regex.Replace(
                    result,
                    pattern,
                    abbreviationByInstrumentNames[nameOfInstrument],
                    RegexOptions.IgnoreCase);
            }

            return result;
        }

        /// <summary>
        /// Gets the print settings from the section print setting, and applies using syntax that they
        /// are defaults.
        /// 
        /// Does not get the print settings from the file yet.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public async Task PopulatePropertiesAndSetPrintDefaultsAsync(IFile file)
        {
            bool preferMetadataForPrintSettings = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PreferMetadata");
            FileMetadataModel fileMetadataModel = _metadataService.ReadMetadataProperties(file);
            Match match = await GetMatchAsync(file);

            file.WorkDetails = await GetWorkDetailsFromFileAsync(fileMetadataModel, match);
            file.PartInstruments = await GetPartInstrumentsFromFileAsync(fileMetadataModel, match);
            file.PartAbbreviations = await GetPartAbbreviationsFromFileAsync(fileMetadataModel, match);

            if (fileMetadataModel != null)
            {
                file.PlayerWithinOrchestraIndex = fileMetadataModel.PlayerWithinOrchestraIndex;
                file.PlayerWithinSectionIndex = fileMetadataModel.PlayerWithinSectionIndex;
            }

            if (fileMetadataModel is not null && fileMetadataModel.FoldOutPages is not null)
            {
                foreach (FoldOutPageModel foldOutPage in fileMetadataModel.FoldOutPages)
                {
                    // The indexer throws when PageIndex is outside the loaded pages. The null
                    // check only covers a null entry.
                    PageModel page = file.PageModels[foldOutPage.PageIndex];

                    if (page is not null)
                    {
                        page.FoldOutPageType = foldOutPage.PageType;
                    }
                }
            }

            SectionPrintModel section = await GetSectionPrintSettingsFromFileNameAsync(fileMetadataModel, match);
            // Without a resolved section no print defaults are applied, but the work details, part
            // fields and fold-out pages set above are kept.
            if (section is null)
            {
                return;
            }

            file.SectionDetails = section;

            if (preferMetadataForPrintSettings)
            {
                // With the metadata preference, each print setting falls back to the section value
                // on its own. The bumper-horn extra copy is only added when the copy count came
                // from the section, so a stored count is never bumped.
                file.NumCopies = fileMetadataModel.NumberOfCopies ?? section.NumCopies;
                if (fileMetadataModel.NumberOfCopies == null && await PrintBumperHornAsync(match, section))
                {
                    file.NumCopies += 1;
                }

                file.SelectedPrintType = fileMetadataModel.PrintType ?? section.SelectedPrintType;

                // Only the metadata branch sets the page range. The other branch leaves
                // PagesToPrintString as it was.
                file.PagesToPrintString = fileMetadataModel.PageRange ?? "";

                PaperModel printedPageSizeFromMetadata = await _printService.GetPaperByDimensions(fileMetadataModel.PaperWidthMM, fileMetadataModel.PaperHeightMM);
                file.PrintedPageSize = printedPageSizeFromMetadata ?? section.PrintedPageSize;

                file.AddNumbering = fileMetadataModel.AddDeskNumbers ?? section.AddNumbering;

                file.DeskNumberPrefix = fileMetadataModel.DeskNumberPrefix ?? section.DeskNumberPrefix;
            }
            else
            {
                file.NumCopies = section.NumCopies;
                if (await PrintBumperHornAsync(match, section))
                {
                    file.NumCopies += 1;
                }

                file.SelectedPrintType = section.SelectedPrintType;

                file.PrintedPageSize = section.PrintedPageSize;

                file.AddNumbering = section.AddNumbering;

                file.DeskNumberPrefix = section.DeskNumberPrefix;
            }
        }

        private async Task<Match> GetMatchAsync(IFile file)
        {
            /// We need to use the IFile.IsDemoFile to determine the template string
            /// in case the file is the demo file when the app opens, and the print settings
            /// have not been changed (to lock in the values).
            ///
            /// Otherwise the GetTemplateString would have found a match that does 
            /// not exist: the demo file name does not match with the current template.
            /// 
            /// Without checking IFile.IsDemoFile we would have supplied a bad regex string
            /// in GetTemplateString, leading to the file being renamed. 
            /// </summary>
            string componentString = file.IsDemoFile ? demoTemplateString : await GetTemplateString(file);
            // Turns the template into a regex: each "<Name>" becomes a lazy named group, e.g.
            // "<Title> - <Edition>" gives "(?<Title>.*?) - (?<Edition>.*?)". Only
            // PartAbbreviations and PartInstruments are made greedy, so one of them at the end of
            // the template takes the rest of the name. The regex is not anchored, and punctuation
            // in the template is escaped so it matches literally.
            string patternString = Regex.Escape(componentString).Replace("<", "(?<").Replace(">", ">.*?)")
                .Replace("(?<PartAbbreviations>.*?)", "(?<PartAbbreviations>.*)")
                .Replace("(?<PartInstruments>.*?)", "(?<PartInstruments>.*)");
            Regex expression = new Regex(patternString);
            Match match = expression.Match(file.FileName);
            return match;
        }

        public async Task<SectionPrintModel> GetSectionPrintSettingsFromFileNameAsync(FileMetadataModel fileMetadata, IFile fileModel)
        {
            Match match = await GetMatchAsync(fileModel);
            return await GetSectionPrintSettingsFromFileNameAsync(fileMetadata, match);
        }

        private async Task<SectionPrintModel> GetSectionPrintSettingsFromFileNameAsync(FileMetadataModel fileMetadataModel, Match match)
        {
            /// I'm using the metadata property for SectionId
            /// when applying SectionPrintSetting to new FileAndMetadataModels,
            /// prior to writing the metadata. When we then check the metadata
            /// here, it will be empty.
            /// 
            /// I read the metadata property, and fall through to read from
            /// the file name if it is not present.
            /// 
            /// If it is present, it is an empty value, and in which case we
            /// then get the SectionId from the file name
            Guid? sectionId = fileMetadataModel.SectionId ?? await GetSectionIdFromFileNameAsync(match);

            if (!sectionId.HasValue)
            {
                return null;
            }

            IEnumerable<SectionPrintModel> sectionPrintSettings =
                await _printService.GetSectionPrintSettingsBySectionIdAsync(sectionId.Value);

            // One print setting for the section is used directly. For several, the first number in
            // the part name, arabic then roman, is matched as text within the display name for the
            // current language. A missing language key throws.
            if (sectionPrintSettings.Count() == 1)
            {
                return sectionPrintSettings.FirstOrDefault();
            }

            string partInstruments = fileMetadataModel.PartInstruments ?? match.Groups["PartInstruments"].Value;
            string currentCulture = await _settingsService.ReadSettingAsync<string>("LocalisationSettings.Language");

            if (!string.IsNullOrWhiteSpace(partInstruments))
            {
                string? number = ExtractFirstNumber(partInstruments)?.ToString();
                if (number == null)
                {
                    return null;
                }
                // The number must stand alone in the display name, so 1 does not match "10" or
                // "12". The first match in list order wins.
                return sectionPrintSettings.FirstOrDefault(sps => Regex.IsMatch(sps.DisplayNames[currentCulture], @"(?<!\d)" + number + @"(?!\d)"));
            }

            string partAbbreviations = fileMetadataModel.PartAbbreviations ?? match.Groups["PartAbbreviations"].Value;

            if (string.IsNullOrWhiteSpace(partAbbreviations))
            {
                return null;
            }

            string? num = ExtractFirstNumber(partAbbreviations)?.ToString();
            if (num == null)
            {
                return null;
            }
            return sectionPrintSettings.FirstOrDefault(sps => Regex.IsMatch(sps.DisplayNames[currentCulture], @"(?<!\d)" + num + @"(?!\d)"));
        }

        private static readonly char[] NumberChars = ['0', '1', '2', '3', '4', '5', '6', '7', '8', '9'];
        public static int? ExtractFirstNumber(string? inputString)
        {
            return ExtractFirstArabicNumber(inputString) ?? ExtractFirstRomanNumber(inputString);
        }

        public static int? ExtractFirstArabicNumber(string? inputString)
        {
            if (string.IsNullOrWhiteSpace(inputString))
            {
                return null;
            }

            System.Text.StringBuilder currentNumber = new();
            bool foundDigit = false;

            foreach (char c in inputString)
            {
                if (NumberChars.Contains(c))
                {
                    currentNumber.Append(c);
                    foundDigit = true;
                }
                else if (foundDigit)
                {
                    break;
                }
            }

            if (int.TryParse(currentNumber.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out int number))
            {
                return number;
            }
            return null;
        }

        public static int? ExtractFirstRomanNumber(string? inputString)
        {
            string[] romanNumerals = Roman.FindRomanNumerals(inputString);
            int num = default;

            if (romanNumerals.Length == 0)
            {
                return null;
            }
            if (Roman.TryParseRoman(romanNumerals[0], out num))
            {
                return num;
            }
            return null;
        }
        private async Task<Guid?> GetSectionIdFromFileNameAsync(Match match)
        {
            Guid? sectionId = await GetSectionIdFromFileNameBySectionNumberAsync(match);
            if (sectionId != null)
            {
                return sectionId;
            }

            sectionId = await GetSectionIdFromFileNameByPartInstrumentsAsync(match);
            if (sectionId != null)
            {
                return sectionId;
            }

            return await GetSectionIdFromFileNameByPartAbbreviationsAsync(match);
        }

        private async Task<Guid?> GetSectionIdFromFileNameBySectionNumberAsync(Match match)
        {
            // Only the plain group name is read. With padded or letter styles the template uses
            // other group names, so this lookup finds nothing and the part-name lookups are used.
            string sectionNumber = match.Groups["SectionWithinOrchestraNumber"].Value;

            if (string.IsNullOrWhiteSpace(sectionNumber))
            {
                return null;
            }

            // Leading zeros are stripped, e.g. "03" becomes "3". "0" or "00" become empty and fail
            // TryParse, so the section number 0 can never be resolved this way.
            sectionNumber = sectionNumber.TrimStart('0');
            if (!int.TryParse(sectionNumber, out int sectionIndex))
            {
                return null;
            }

            using var context = _contextFactory.CreateDbContext();

            Guid? sectionId = await
            context.Sections
                .Where(s => s.SectionWithinOrchestraIndex == sectionIndex)
                .Select(s => (Guid?)s.Id)
                .FirstOrDefaultAsync();

            return sectionId;
        }

        private async Task<Guid?> GetSectionIdFromFileNameByPartInstrumentsAsync(Match match)
        {
            string partInstruments = match.Groups["PartInstruments"].Value;

            if (string.IsNullOrWhiteSpace(partInstruments))
            {
                return null;
            }

            using var context = _contextFactory.CreateDbContext();

            Guid? sectionId = await context.InstrumentNames
                .Where(n => EF.Functions.Like(partInstruments, n.Name + "%"))
                .OrderByDescending(n => n.Name.Length)
                .Select(n => (Guid?)n.Instrument.Section.Id)
                .FirstOrDefaultAsync();

            if (sectionId != null)
            {
                return sectionId;
            }

            sectionId = await context.SectionNames
                .Where(n => EF.Functions.Like(partInstruments, n.Name + "%"))
                .OrderByDescending(s => s.Name.Length)
                .Select(n => (Guid?)n.SectionId)
                .FirstOrDefaultAsync();

            return sectionId;
        }

        private async Task<Guid?> GetSectionIdFromFileNameByPartAbbreviationsAsync(Match match)
        {
            string partAbbreviations = match.Groups["PartAbbreviations"].Value;

            if (string.IsNullOrWhiteSpace(partAbbreviations))
            {
                return null;
            }

            using var context = _contextFactory.CreateDbContext();

            Guid? sectionId = await context.InstrumentAbbreviations
                .Where(a => EF.Functions.Like(partAbbreviations, a.Name + "%"))
                .OrderByDescending(n => n.Name.Length)
                .Select(a => (Guid?)a.Instrument.Section.Id)
                .FirstOrDefaultAsync();

            sectionId ??= await context.SectionAbbreviations
                .Where(a => EF.Functions.Like(partAbbreviations, a.Name + "%"))
                .OrderByDescending(n => n.Name.Length)
                .Select(a => (Guid?)a.Section.Id)
                .FirstOrDefaultAsync();

            return sectionId;
        }
        private async Task<bool> PrintBumperHornAsync(Match match, SectionPrintModel section)
        {
            bool printBumperHorn = await _settingsService.ReadSettingAsync<bool>("PrintSettings.PrintBumperHorn");

            /// In the current context we check that we add a bumper horn component here
            if (!printBumperHorn || section.SectionId != Sections.HornSectionId)
            {
                return false;
            }

            string playerWithinSectionNumberFieldName = await GetPlayerWithinSectionNumberFieldName();
            string partNumber = match.Groups[playerWithinSectionNumberFieldName].Value;

            // This is an exact text match, so a padded "01" is not treated as player 1 here. The
            // part-name fallback below still treats it as 1.
            if (partNumber == "1")
            {
                return true;
            }

            /// We are falling through here for the old file format, which we don't check for metadata at least, 
            /// and don't have the abbreviations for the part instruments.
            string partInstruments = match.Groups["PartInstruments"].Value;
            string partAbbreviations = match.Groups["PartAbbreviations"].Value;

            if (string.IsNullOrWhiteSpace(partInstruments) && string.IsNullOrWhiteSpace(partAbbreviations))
            {
                return false;
            }

            string? number = ExtractFirstNumber(partInstruments)?.ToString();

            if (string.IsNullOrWhiteSpace(number))
                number = ExtractFirstNumber(partAbbreviations)?.ToString();

            return number == "1";
        }
        /// <summary>
        /// Used to determine the group name, so we can get the player number within section
        /// </summary>
        /// <returns></returns>
        private async Task<string> GetPlayerWithinSectionNumberFieldName()
        {
            FileNameNumberStyle playerWithinSectionNumberStyle = await _settingsService.ReadSettingAsync<FileNameNumberStyle>
                ("FileSettings.PlayerWithinSectionNumberStyle");

            return playerWithinSectionNumberStyle switch
            {
                FileNameNumberStyle.ZeroPadded => "PlayerWithinSectionNumberWith0Padding",
                FileNameNumberStyle.Letters => "PlayerWithinSectionNumberLetters",
                FileNameNumberStyle.LettersContinuing => "PlayerWithinSectionNumberLettersWithZContinuing",
                _ => "PlayerWithinSectionNumber",
            };
        }
        private async Task<WorkModel> GetWorkDetailsFromFileAsync(FileMetadataModel fileMetadataModel, Match match)
        {
            WorkModel workModel = new();
            workModel.ComposerFirstName = fileMetadataModel.ComposerFirstName ?? GetWorkPropertyFromFileName<string>(match, "ComposerFirstName") ?? "";
            workModel.ComposerLastName = fileMetadataModel.ComposerLastName ?? GetWorkPropertyFromFileName<string>(match, "ComposerLastName") ?? "";

            workModel.ArrangerFirstName = fileMetadataModel.ArrangerFirstName ?? GetWorkPropertyFromFileName<string>(match, "ArrangerFirstName") ?? "";
            workModel.ArrangerLastName = fileMetadataModel.ArrangerLastName ?? GetWorkPropertyFromFileName<string>(match, "ArrangerLastName") ?? "";

            workModel.OrchestratorFirstName = fileMetadataModel.OrchestratorFirstName ?? GetWorkPropertyFromFileName<string>(match, "OrchestratorFirstName") ?? "";
            workModel.OrchestratorLastName = fileMetadataModel.OrchestratorLastName ?? GetWorkPropertyFromFileName<string>(match, "OrchestratorLastName") ?? "";

            workModel.Title = fileMetadataModel.Title ?? GetWorkPropertyFromFileName<string>(match, "Title") ?? "";
            workModel.Edition = fileMetadataModel.Edition ?? GetWorkPropertyFromFileName<string>(match, "Edition") ?? "";
            workModel.WorkNumber = fileMetadataModel.WorkNumber ?? GetWorkPropertyFromFileName<string>(match, "WorkNumber") ?? "";
            workModel.Season = fileMetadataModel.Season ?? GetWorkPropertyFromFileName<string>(match, "Season") ?? "";
            workModel.Series = fileMetadataModel.Series ?? GetWorkPropertyFromFileName<string>(match, "Series") ?? "";

            // Arranger and orchestrator presence are worked out from the recovered names, not read
            // from metadata.
            bool hasOrchestratorFirstName = !string.IsNullOrWhiteSpace(workModel.OrchestratorFirstName);
            bool hasOrchestratorLastName = !string.IsNullOrWhiteSpace(workModel.OrchestratorLastName);
            Orchestrator hasOrchestrator = hasOrchestratorFirstName || hasOrchestratorLastName ? Orchestrator.Orchestrated : Orchestrator.NotOrchestrated;

            bool hasArrangerFirstName = !string.IsNullOrWhiteSpace(workModel.ArrangerFirstName);
            bool hasArrangerLastName = !string.IsNullOrWhiteSpace(workModel.ArrangerLastName);
            Arranger hasArranger = hasArrangerFirstName || hasArrangerLastName ? Arranger.Arranged : Arranger.NotArranged;

            FileNameComponentModel arrText = await _settingsService.ReadSettingAsync<FileNameComponentModel>("FileSettings.ArrText");
            FileNameComponentModel orchText = await _settingsService.ReadSettingAsync<FileNameComponentModel>("FileSettings.OrchText");

            workModel.HasArranger = hasArranger;
            workModel.HasOrchestrator = hasOrchestrator;
            workModel.ArrLabel = arrText?.DisplayText ?? "";
            workModel.OrchLabel = orchText?.DisplayText ?? "";

            return workModel;
        }

        private T? GetWorkPropertyFromFileName<T>(Match match, string propertyName)
        {
            // Group.Value is never null. A missing or unmatched group gives "", so this check
            // never returns default and the callers' ?? "" is not used. For non-string T, a ""
            // value throws on Parse.
            string? value = match.Groups[propertyName].Value;
            if (value is null)
            {
                return default;
            }
            return typeof(T).Name switch
            {
                nameof(String) => (T?)Convert.ChangeType(value, typeof(T)),
                nameof(Int32) => (T?)Convert.ChangeType(int.Parse(value), typeof(T)),
                nameof(Double) => (T?)Convert.ChangeType(double.Parse(value), typeof(T)),
                nameof(Boolean) => (T?)Convert.ChangeType(bool.Parse(value), typeof(T)),
                _ => (T?)Convert.ChangeType(value, typeof(T)),
            };
        }

        #endregion Get part instruments/abbreviations & number
        #region Can Rename
        /// <summary>
        /// Checks if any of the source files do not exist:
        ///     1.  Rules out renaming by the user on files outside of the application
        ///     between setion renaming entering the selected files and performing the renaming
        ///     
        ///     2.  Rule out the unsubscribed behaviour
        ///     a)  Load a saved session
        ///     b)  Reload the workspace
        ///     c)  Rename a file
        ///     
        ///     After B, the new files exist
        ///     
        ///     In C, we try to rename already renamed files
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        public List<FileModel> CanRename(ObservableCollection<FileModel>? files)
        {
            List<FileModel> renamedFiles = new();
            // Throws when files is null. A file that is no longer at its path is returned as
            // already moved, and an empty result means every source still exists.
            foreach (FileModel file in files)
            {
                if (!File.Exists(file.FullFileName))
                {
                    renamedFiles.Add(file);
                }
            }
            return renamedFiles;
        }
        #endregion Can Rename
        #region Rename
        public async Task RenameFilesAsync(ObservableCollection<FileModel> files, ObservableCollection<FileNameAndMetadataModel> newFiles,
                                           ObservableCollection<FileModel> injectedFiles,
                                           WorkModel work,
                                           IProgress<ProgressReportModel> progress, int startIndex = 0)
        {
            ProgressReportModel report = new ProgressReportModel();
            report.ProgressIncrement = startIndex;
            report.ProgressMax = files.Count;
            report.CurrentStage = "Renaming Files...";
            progress.Report(report);

            // Needs to be cleared if the method is, somehow, called subsequently.
            // Especially needed when we resume renaming from an exception
            injectedFiles.Clear();

            int i = startIndex;
            while (i < files.Count)
            {
                try
                {
                    // Implement the renaming of the files
                    // This is the step that can error.
                    string destinationFile = Path.Combine(files[i].FilePath, newFiles[i].FileName + files[i].FileExtension);
                    // File.Move throws when the destination already exists. Any IOException other
                    // than the sharing violation below ends the loop unwrapped, without the index.
                    File.Move(files[i].FullFileName, destinationFile);

                    FileModel fileModel;
                    // The extension check ignores case, so ".PDF" also gets a PDFFileModel.
                    if (files[i].FileExtension.ToLower().Equals(".pdf"))
                    {
                        fileModel = new rallezo.Services.FileNaming.Models.PDFFileModel(destinationFile);
                    }
                    else
                    {
                        fileModel = new rallezo.Services.FileNaming.Models.FileModel(destinationFile);
                    }

                    /// Need to load the document so we can access the metadata
                    _pdfInitialisationService.InitialisePages(fileModel);


                    // Implement writing the new metadata to the newly renamed file
                    _metadataService.WriteMetadataProperties(newFiles[i].Metadata, fileModel);

                    // Get print settings defaults from section print settings
                    await PopulatePropertiesAndSetPrintDefaultsAsync(fileModel);

                    // Leaving them unchecked leads to the controls being enabled by default upon injection
                    fileModel.IsSelected = true;
                    injectedFiles.Add(fileModel);
                }
                ///	0x80070020	
                /// 
                /// -2147024864
                /// 
                /// System.IO.IOException: 'The process cannot access the file 'C:\test\vn 2 - 1st.pdf' because it is being used by another process.'
                catch (IOException ex) when (ex.HResult == -2147024864)
                {
                    throw new rallezo.Services.Exceptions.FileNamingIOException(i, "File open in another program", ex);
                }

                report.ProgressIncrement++;

                progress.Report(report);
                // The short delay yields between files so the progress reports can be shown while
                // the loop runs.
                await Task.Delay(1);
                i++;
            }
        }
        #endregion Rename
        #region Undo rename
        /// <summary>
        /// Loops from 0 to i, reversing the renaming

        /// Is used in the explicit calling of this method from the FileSaveService,
        /// i.e. not relying on Dispose
        /// </summary>
        /// <param name="files"></param>
        /// <param name="newFiles"></param>
        /// <param name="i"></param>
        /// <param name="report"></param>
        /// <param name="progress"></param>
        /// <returns></returns>
        public async Task UndoFileRenamingAsync(ObservableCollection<FileModel> files, ObservableCollection<FileNameAndMetadataModel> newFiles, int i, ProgressReportModel report, IProgress<ProgressReportModel> progress)
        {
            // Undoes only the indices below i, the ones already moved, in forward order, and
            // decrements the same report. newFiles has to be the same list that was used for the
            // rename.
            for (int j = 0; j < i; j++)
            {
                // Implement the renaming of the files
                // This is the step that can error.
                string sourceFile = Path.Combine(files[j].FilePath, newFiles[j].FileName + files[j].FileExtension);
                File.Move(sourceFile, files[j].FullFileName);

                report.ProgressIncrement--;
                progress.Report(report);
                await Task.Delay(1);
            }
        }
        #endregion Undo Rename
        #region Duplicate File
        /// <summary>
        /// Duplicates the given file, with a suffix '-Copy(#)' where # is an increasing integer, and inserts the new
        /// FileModel at the position in the list of the file after he given file.
        /// 
        /// Also ensures the new file is not overwriting an existing file
        /// 
        /// ** Is called from the interface when the user right clicks a file item and copies a file
        /// </summary>
        /// <param name="fileModel"></param>
        /// <param name="files"></param>
        /// <returns></returns>
        public async Task DuplicateFileAsync(FileModel fileModel, ObservableCollection<FileModel> files)
        {
            string newFileName = GetNextAvailableDuplicateFilePath(fileModel);
            // File.Copy throws if another process creates the chosen path after the existence
            // check.
            File.Copy(fileModel.FullFileName, newFileName);

            // The copy is modelled by its extension, as in renaming.
            FileModel newFileModel = fileModel.FileExtension.ToLower().Equals(".pdf")
                ? new rallezo.Services.FileNaming.Models.PDFFileModel(newFileName)
                : new rallezo.Services.FileNaming.Models.FileModel(newFileName);
            _pdfInitialisationService.InitialisePages(newFileModel);
            await PopulatePropertiesAndSetPrintDefaultsAsync(newFileModel);

            int index = files.IndexOf(fileModel);
            // IndexOf gives -1 when the source is not in the list, so the copy is then inserted at
            // the front.
            files.Insert(index + 1, newFileModel);
        }

        /// <summary>
        /// The lazy base with the anchored end strips only the last "-Copy" or "-Copy(n)", e.g.
        /// "A-Copy-Copy(2)" has the base "A-Copy".
        /// </summary>
        private static readonly Regex CopySuffixRegex = new Regex(@"^(?<base>.+?)-Copy(?:\((?<n>\d+)\))?$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string GetNextAvailableDuplicateFilePath(FileModel fileModel, int maxAttempts = 10_000)
        {
            string directory = fileModel.FilePath.Trim();
            string fileName = fileModel.FileName.Trim();
            string extension = fileModel.FileExtension.Trim();

            string baseName = fileName;
            int? nextCopyNumber = null;
            bool preferPlainCopyFirst = true;

            Match match = CopySuffixRegex.Match(fileName);

            if (match.Success)
            {
                baseName = match.Groups["base"].Value;

                var g = match.Groups["n"];
                // "X-Copy" starts at Copy(1) and "X-Copy(4)" starts at Copy(5). For any other name
                // "X", plain "X-Copy" is tried first.
                nextCopyNumber = g.Success ? (int.Parse(g.Value, CultureInfo.InvariantCulture) + 1) : 1;
                preferPlainCopyFirst = false;
            }

            for (int i = 0; i < maxAttempts; i++)
            {
                string candidateBaseName = preferPlainCopyFirst
                    ? $"{baseName}-Copy"
                    : $"{baseName}-Copy({nextCopyNumber.GetValueOrDefault(1).ToString(CultureInfo.InvariantCulture)})";

                string candidatePath = Path.Combine(directory, candidateBaseName + extension);

                if (!File.Exists(candidatePath))
                {
                    return candidatePath;
                }

                // After the plain "-Copy" is taken, numbering goes on from Copy(1). After that,
                // each clash adds one.
                if (preferPlainCopyFirst && !nextCopyNumber.HasValue)
                {
                    nextCopyNumber = 1;
                }
                else
                {
                    nextCopyNumber = (nextCopyNumber ?? 1) + 1;
                }

                preferPlainCopyFirst = false;
            }

            // Reached only when every candidate up to maxAttempts exists. With maxAttempts at 0 it
            // throws at once.
            throw new IOException($"Unable to find an available duplicate name after {maxAttempts} attempts for base '{fileName}{extension}'.");
        }

        #endregion Duplicate File
        #region Templates

        private const string demoTemplateString = "<PlayerWithinOrchestraNumber> - <ComposerLastName>, <ComposerFirstName> - <Title> - <Edition> - <PartInstruments>";

        #endregion Templates
    }
}
