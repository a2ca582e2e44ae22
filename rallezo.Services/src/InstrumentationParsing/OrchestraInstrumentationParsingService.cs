/*
 * Turns a compact orchestral instrumentation string into player counts and doubling text on a
 * collection of SectionModel objects, and writes such a string back from that collection.
 * Initialise must first load the bracket and separator lists from settings; until all five lists
 * are non-empty, BuildSectionsList only zeroes every section. Parsing runs one updater per
 * instrument family in a fixed order. Woodwinds, brass and strings are read by position, while the
 * other families search for a section abbreviation and take the text between the primary
 * separators on either side of it. Updaters write through AddNumberOfPlayers and
 * AddSectionDoubling, which match sections by Id, while BuildInstrumentationString rebuilds the
 * string with fixed separators and brackets.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Settings;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace rallezo.Services.InstrumentationParsing
{
    /// <summary>
    /// The only mutable fields are the configured punctuation lists; every parse result is written
    /// into the SectionModel collection passed in by the caller.
    /// </summary>
    public class OrchestraInstrumentationParsingService : IInstrumentationParsingService
    {
        #region Properties

        #region Private

        /// <summary>
        /// Read only by Initialise, which pulls the five InstrumentationSettings arrays.
        /// </summary>
        private readonly ISettingsService _settingsService;
        private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
        /// <summary>
        /// Supplies each section's instrument abbreviations, which the abbreviation-based updaters
        /// search for in the input; percussion abbreviations come from _sectionsService instead.
        /// </summary>
        private readonly IInstrumentsService _instrumentsService;
        private readonly ISectionsService _sectionsService;

        /// <summary>
        /// These lists start empty and are filled by Initialise. The bracket settings are joined
        /// and each character counts as a bracket on its own, so a setting of "[(" means both '['
        /// and '('. Separators are used as whole strings when splitting, and as regular expression
        /// patterns when locating entries.
        /// </summary>
        private IList<string> LeftBrackets = new List<string>();
        private IList<string> RightBrackets = new List<string>();
        private IList<string> PrimaryInstrumentationSeparators = new List<string>();
        private IList<string> SecondaryInstrumentationSeparators = new List<string>();
        private IList<string> TertiaryInstrumentationSeparators = new List<string>();

        /// <summary>
        /// Fixed punctuation used only by BuildInstrumentationString. Parsing relies on the
        /// configured lists, so a built string parses back only when those lists contain these
        /// values.
        /// </summary>
        private static string PrimarySeparator = " - ";
        private static string SecondarySeparator = " ";
        private static string TertiarySeparator = ".";
        private static string LeftBracket = "[";
        private static string RightBracket = "]";

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores the services; the punctuation lists stay empty until Initialise runs.
        /// </summary>
        public OrchestraInstrumentationParsingService(IDbContextFactory<ApplicationDbContext> contextFactory
            , ISettingsService settingsService
            , IInstrumentsService instrumentsService
            , ISectionsService sectionsService)
        {
            _contextFactory = contextFactory;
            _settingsService = settingsService;
            _instrumentsService = instrumentsService;
            _sectionsService = sectionsService;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Because this is async void, callers cannot await it, and the lists fill in as each read
        /// completes. BuildSectionsList therefore checks IsPunctuationInitialised instead of
        /// assuming that loading has finished. Each read replaces its list with a new one.
        /// </summary>
        public async void Initialise()
        {
            LeftBrackets = (await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.LeftBrackets")).ToList();
            RightBrackets = (await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.RightBrackets")).ToList();
            PrimaryInstrumentationSeparators = (await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.PrimaryInstrumentationSeparators")).ToList();
            SecondaryInstrumentationSeparators = (await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.SecondaryInstrumentationSeparators")).ToList();
            TertiaryInstrumentationSeparators = (await _settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.TertiaryInstrumentationSeparators")).ToList();
        }

        public async Task BuildSectionsList(string instrumentation, ObservableCollection<SectionModel> sections)
        {
            // Both a blank string and unloaded punctuation reset every section to zero players and
            // an empty doubling, so earlier counts do not survive a cleared input.
            if ((string.IsNullOrWhiteSpace(instrumentation) || IsPunctuationInitialised() == false))
            {
                sections.ToList().ForEach(s => { s.NumberOfPlayersInSection = 0; s.InstrumentDoublings = ""; });
                return;
            }

            // Each updater rereads the full string and writes only its own sections. The
            // percussion step is awaited because its abbreviation list is fetched asynchronously.
            // Sections that an updater leaves alone keep their previous values.
            UpdateWoodwindBrassSections(instrumentation, sections);
            UpdateSaxophoneSections(instrumentation, sections);
            await UpdatePercussionSections(instrumentation, sections);
            UpdateGuitarSections(instrumentation, sections);
            UpdateHarpSections(instrumentation, sections);
            UpdateKeyboardSections(instrumentation, sections);
            UpdateStringSections(instrumentation, sections);
        }

        private void UpdateWoodwindBrassSections(string instrumentation, ObservableCollection<SectionModel> sections)
        {
            if (IsSeparatorPresent(instrumentation, "Primary"))
            {
                // Only the first two primary-separated pieces are used, as woodwinds and then
                // brass; later pieces are found by the abbreviation searches. With ' - ' as a
                // primary separator, '2 2 2 2 - 4 3 3 1 - Timp' gives '2 2 2 2' for woodwinds and
                // '4 3 3 1' for brass.
                var instrumentationArray = instrumentation.Split(GetSeparators("Primary"), StringSplitOptions.None);

                if (instrumentationArray.Count() > 1)
                {
                    UpdateWoodwindSections(instrumentationArray[0], sections);
                    UpdateBrassSections(instrumentationArray[1], sections);
                }
                else if (instrumentationArray.Count() > 0)
                {
                    UpdateWoodwindSections(instrumentationArray[0], sections);
                }
            }
            else
            {
                // Without a primary separator the whole string is the woodwind entry, and the
                // brass sections keep their earlier values.
                UpdateWoodwindSections(instrumentation, sections);
            }
        }

        /// <summary>
        /// Reads up to four secondary-separated entries as flute, oboe, clarinet and bassoon. Each
        /// entry is a player count, optionally followed by bracketed doublings.
        /// </summary>
        private void UpdateWoodwindSections(string instrumentation, ObservableCollection<SectionModel> sections)
        {
            var sectionIds = new List<Guid>();

            if (IsSeparatorPresent(instrumentation, "Secondary"))
            {
                var instrumentationArray = instrumentation.Split(GetSeparators("Secondary"), StringSplitOptions.None);

                // More than four entries cannot fit the four woodwind sections, so all of them are
                // left unchanged.
                if (instrumentationArray.Count() > 4)
                {
                    return;
                }

                sectionIds.Add(Sections.FluteSectionId);
                sectionIds.Add(Sections.OboeSectionId);
                sectionIds.Add(Sections.ClarinetSectionId);
                sectionIds.Add(Sections.BassoonSectionId);

                // With a space as secondary separator and '[' ']' as brackets, '2[pic] 2 3 2'
                // gives counts 2,2,3,2 and doublings 'pic','','',''. With only three entries the
                // bassoon count becomes 0 but its doubling keeps its old text, because
                // AddSectionDoubling writes only as many sections as there are values.
                var sectionNumberArray = GetSectionNumberArray(instrumentationArray);
                var sectionDoubleArray = GetSectionDoublingArray(instrumentationArray);

                AddNumberOfPlayers(sectionIds, sectionNumberArray, sections);
                AddSectionDoubling(sectionIds, sectionDoubleArray, sections);
            }
            else
            {
                // A single entry is read as the flute alone; oboe, clarinet and bassoon keep their
                // previous values.
                var instrumentationArray = new string[] { instrumentation };
                sectionIds.Add(Sections.FluteSectionId);

                var sectionNumberArray = GetSectionNumberArray(instrumentationArray);
                var sectionDoubleArray = GetSectionDoublingArray(instrumentationArray);

                AddNumberOfPlayers(sectionIds, sectionNumberArray, sections);
                AddSectionDoubling(sectionIds, sectionDoubleArray, sections);
            }
        }

        /// <summary>
        /// Same scheme as the woodwinds, applied to the second primary-separated piece, for horn,
        /// trumpet, trombone and tuba.
        /// </summary>
        private void UpdateBrassSections(string instrumentation, ObservableCollection<SectionModel> sections)
        {
            var sectionIds = new List<Guid>();

            if (IsSeparatorPresent(instrumentation, "Secondary"))
            {
                var instrumentationArray = instrumentation.Split(GetSeparators("Secondary"), StringSplitOptions.None);

                if (instrumentationArray.Count() > 4)
                {
                    return;
                }

                sectionIds.Add(Sections.HornSectionId);
                sectionIds.Add(Sections.TrumpetSectionId);
                sectionIds.Add(Sections.TromboneSectionId);
                sectionIds.Add(Sections.TubaSectionId);

                var sectionNumberArray = GetSectionNumberArray(instrumentationArray);
                var sectionDoubleArray = GetSectionDoublingArray(instrumentationArray);

                AddNumberOfPlayers(sectionIds, sectionNumberArray, sections);
                AddSectionDoubling(sectionIds, sectionDoubleArray, sections);
            }
            else
            {
                // A single entry updates only the horns.
                var instrumentationArray = new string[] { instrumentation };
                sectionIds.Add(Sections.HornSectionId);

                var sectionNumberArray = GetSectionNumberArray(instrumentationArray);
                var sectionDoubleArray = GetSectionDoublingArray(instrumentationArray);

                AddNumberOfPlayers(sectionIds, sectionNumberArray, sections);
                AddSectionDoubling(sectionIds, sectionDoubleArray, sections);
            }
        }

        /// <summary>
        /// Finds the first saxophone abbreviation present and takes the whole entry between the
        /// primary separators around it. Players are counted as the number of tertiary-separated
        /// parts. The entry text itself is stored as the doubling, which BuildInstrumentationString
        /// writes back verbatim.
        /// </summary>
        private void UpdateSaxophoneSections(string instrumentation, ObservableCollection<SectionModel> sections)
        {
            var sectionIds = new List<Guid> { Sections.SaxophoneSectionId };
            var abbreviations = _instrumentsService.GetAbbreviationsBySectionId(Sections.SaxophoneSectionId);
            var abbreviationToFind = GetAbbreviationToFind(instrumentation, abbreviations.Select(a => a.Name));
            var enclosingPositions = GetSeparatorAndPositions(instrumentation, abbreviationToFind);

            if (enclosingPositions.leftPosition != -1 && enclosingPositions.rightPosition != -1)
            {
                // The start skips the left separator and the length runs up to the right one. In
                // 'A - B - C', with ' - ' as primary separator and the item at index 4, the
                // separators sit at 1 and 5, giving Substring(4, 1) = 'B'.
                var saxInstrumentation =
                    instrumentation.Substring(enclosingPositions.leftPosition + enclosingPositions.primarySeparator.Length,
                        enclosingPositions.rightPosition - enclosingPositions.leftPosition - enclosingPositions.primarySeparator.Length);

                var instrumentationArray = saxInstrumentation.Split(GetSeparators("Tertiary"), StringSplitOptions.None);
                // With '.' as a tertiary separator, an entry 'a.b.c' yields three parts and so 3
                // players.
                var sectionNumberArray = new string[] { instrumentationArray.Length.ToString() };
                var sectionDoubleArray = new string[] { saxInstrumentation };

                if (abbreviationToFind == "")
                {
                    sectionDoubleArray[0] = "";
                    sectionNumberArray[0] = "0";
                }

                AddNumberOfPlayers(sectionIds, sectionNumberArray, sections);
                AddSectionDoubling(sectionIds, sectionDoubleArray, sections);
            }
            else
            {
                // The entry is not enclosed by separators on both sides, which includes an entry
                // that is first or last in the string. With no abbreviation found, both values
                // become 0 and empty. When an abbreviation was found, the array slots stay null:
                // the count becomes 0 through the null rule in AddNumberOfPlayers, and the
                // doubling is set to null.
                var sectionNumberArray = new string[1];
                var sectionDoubleArray = new string[1];

                if (abbreviationToFind == "")
                {
                    sectionDoubleArray[0] = "";
                    sectionNumberArray[0] = "0";
                }

                AddNumberOfPlayers(sectionIds, sectionNumberArray, sections);
                AddSectionDoubling(sectionIds, sectionDoubleArray, sections);
            }
        }

        /// <summary>
        /// Sets the timpani and percussion counts together, in that order. An enclosed timpani
        /// entry is tried first; when one is found it also decides the percussion count and the
        /// method returns. Otherwise a percussion entry is searched for and timpani gets 0.
        /// </summary>
        private async Task UpdatePercussionSections(string instrumentation, ObservableCollection<SectionModel> sections)
        {
            var sectionIds = new List<Guid>() { Sections.TimpaniSectionId, Sections.PercussionSectionId };
            var abbreviations = _instrumentsService.GetAbbreviationsBySectionId(Sections.TimpaniSectionId);
            var abbreviationToFind = GetAbbreviationToFind(instrumentation, abbreviations.Select(a => a.Name));

            var timpEnclosingPositions = GetSeparatorAndPositions(instrumentation, abbreviationToFind);

            if (timpEnclosingPositions.leftPosition != -1 && timpEnclosingPositions.rightPosition != -1)
            {
                var timpInstrumentation =
                    instrumentation.Substring(timpEnclosingPositions.leftPosition + timpEnclosingPositions.primarySeparator.Length,
                        timpEnclosingPositions.rightPosition - timpEnclosingPositions.leftPosition - timpEnclosingPositions.primarySeparator.Length);

                // The pattern is a regular expression, so the trailing '+' repeats the
                // abbreviation's last character instead of matching a plus sign. The plus
                // therefore stays on the second piece, which int.TryParse still reads. For
                // abbreviation 'X', '2X+3' splits into '2' and '+3', giving 2 timpani and 3
                // percussion.
                if (timpInstrumentation.IndexOf(abbreviationToFind + "+", StringComparison.OrdinalIgnoreCase) != -1)
                {
                    var sectionNumbers = Regex.Split(timpInstrumentation, abbreviationToFind + "+", RegexOptions.IgnoreCase);

                    // A count-less entry such as 'X+3' splits into '' and '+3', so timpani
                    // defaults to 1 player. If the split yields more than two pieces,
                    // AddNumberOfPlayers leaves both sections unchanged.
                    if (!int.TryParse(sectionNumbers[0], out int v))
                    {
                        sectionNumbers[0] = "1";
                    }

                    // Returns before the percussion search, because the timpani entry has already
                    // set both counts.
                    AddNumberOfPlayers(sectionIds, sectionNumbers, sections);
                    return;
                }
                else if (timpInstrumentation.IndexOf(abbreviationToFind, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // Timpani without a plus: the count before the abbreviation, defaulting to 1,
                    // goes to timpani, and percussion is forced to 0. A split on an abbreviation
                    // that is present always has at least two pieces, so index 1 exists.
                    var sectionNumbers = Regex.Split(timpInstrumentation, abbreviationToFind, RegexOptions.IgnoreCase);

                    if (!int.TryParse(sectionNumbers[0], out int v))
                    {
                        sectionNumbers[0] = "1";
                    }

                    sectionNumbers[1] = "0";

                    AddNumberOfPlayers(sectionIds, sectionNumbers, sections);
                    return;
                }
            }

            // Only percussion abbreviations longer than one character are searched, and the first
            // one present anywhere in the string is used.
            var percAbbreviations = (await _sectionsService.GetSectionAbbreviationsBySectionId(Sections.PercussionSectionId)).Where(a => a.Length > 1);
            abbreviationToFind = GetAbbreviationToFind(instrumentation, percAbbreviations);

            var sectionNumbers2 = new string[2];

            var percussionEnclosingPositions = GetSeparatorAndPositions(instrumentation, abbreviationToFind);

            if (percussionEnclosingPositions.leftPosition != -1 && percussionEnclosingPositions.rightPosition != -1)
            {
                var PercussionString = instrumentation.Substring(percussionEnclosingPositions.leftPosition + percussionEnclosingPositions.primarySeparator.Length,
                        percussionEnclosingPositions.rightPosition - percussionEnclosingPositions.leftPosition - percussionEnclosingPositions.primarySeparator.Length);

                if (PercussionString.IndexOf(abbreviationToFind, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    // The count before the abbreviation defaults to 1. Slot 1 is then set to 0 and
                    // the pair reversed, so timpani gets 0 and percussion gets the count. For
                    // abbreviation 'Y', '3Y' splits into '3','' and becomes '0','3'.
                    sectionNumbers2 = Regex.Split(PercussionString, abbreviationToFind, RegexOptions.IgnoreCase);

                    if (!int.TryParse(sectionNumbers2[0], out int v))
                    {
                        sectionNumbers2[0] = "1";
                    }

                    sectionNumbers2[1] = "0";
                    Array.Reverse(sectionNumbers2);
                }
            }
            else
            {
                // With no enclosed percussion entry, both timpani and percussion become 0.
                sectionNumbers2[0] = "0";
                sectionNumbers2[1] = "0";
            }

            AddNumberOfPlayers(sectionIds, sectionNumbers2, sections);
        }

        /// <summary>
        /// Works like the saxophone updater, except that an entry not enclosed on both sides always
        /// clears the guitar count and doubling.
        /// </summary>
        private void UpdateGuitarSections(string instrumentation, ObservableCollection<SectionModel> sections)
        {
            var sectionNumberArray = new string[1];
            var sectionDoubleArray = new string[1];
            var sectionIds = new List<Guid>() { Sections.GuitarSectionId };
            var abbreviations = _instrumentsService.GetAbbreviationsBySectionId(Sections.GuitarSectionId);
            var abbreviationToFind = GetAbbreviationToFind(instrumentation, abbreviations.Select(a => a.Name));
            var enclosingPositions = GetSeparatorAndPositions(instrumentation, abbreviationToFind);

            if (enclosingPositions.leftPosition != -1 && enclosingPositions.rightPosition != -1)
            {
                var gtrInstrumentation =
                    instrumentation.Substring(enclosingPositions.leftPosition + enclosingPositions.primarySeparator.Length,
                        enclosingPositions.rightPosition - enclosingPositions.leftPosition - enclosingPositions.primarySeparator.Length);

                var instrumentationArray = gtrInstrumentation.Split(GetSeparators("Tertiary"), StringSplitOptions.None);

                sectionNumberArray[0] = instrumentationArray.Length.ToString();
                sectionDoubleArray[0] = gtrInstrumentation;

                if (abbreviationToFind == "")
                {
                    sectionDoubleArray[0] = "";
                    sectionNumberArray[0] = "0";
                }
            }
            else
            {
                sectionDoubleArray[0] = "";
                sectionNumberArray[0] = "0";
            }

            AddNumberOfPlayers(sectionIds, sectionNumberArray, sections);
            AddSectionDoubling(sectionIds, sectionDoubleArray, sections);
        }

        /// <summary>
        /// Reads only a count, and no doubling is written. The count is the number before the harp
        /// abbreviation in its entry, 1 when the abbreviation has no number in front, and 0 when no
        /// enclosed entry holds it. For abbreviation 'Z', '2Z' gives 2 and 'Z' gives 1.
        /// </summary>
        private void UpdateHarpSections(string instrumentation, ObservableCollection<SectionModel> sections)
        {
            var sectionNumberArray = new string[1];
            var abbreviations = _instrumentsService.GetAbbreviationsBySectionId(Sections.HarpSectionId);
            var abbreviationToFind = GetAbbreviationToFind(instrumentation, abbreviations.Select(a => a.Name));
            var sectionIds = new List<Guid>() { Sections.HarpSectionId };

            var enclosingPositions = GetSeparatorAndPositions(instrumentation, abbreviationToFind);

            if (enclosingPositions.leftPosition != -1 && enclosingPositions.rightPosition != -1)
            {
                var hpInstrumentation =
                    instrumentation.Substring(enclosingPositions.leftPosition + enclosingPositions.primarySeparator.Length,
                        enclosingPositions.rightPosition - enclosingPositions.leftPosition - enclosingPositions.primarySeparator.Length);

                if (hpInstrumentation.IndexOf(abbreviationToFind, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    var sectionNumbers = Regex.Split(hpInstrumentation, abbreviationToFind, RegexOptions.IgnoreCase);

                    if (!int.TryParse(sectionNumbers[0], out int v))
                    {
                        sectionNumbers[0] = "1";
                    }

                    sectionNumberArray[0] = sectionNumbers[0];
                }
                else
                {
                    sectionNumberArray[0] = "0";
                }
            }
            else
            {
                sectionNumberArray[0] = "0";
            }

            AddNumberOfPlayers(sectionIds, sectionNumberArray, sections);
        }

        /// <summary>
        /// Same scheme as the saxophone updater, for the single keyboard section.
        /// </summary>
        private void UpdateKeyboardSections(string instrumentation, ObservableCollection<SectionModel> sections)
        {
            var sectionIds = new List<Guid> { Sections.KeyboardSectionId };
            var abbreviations = _instrumentsService.GetAbbreviationsBySectionId(Sections.KeyboardSectionId);
            var abbreviationToFind = GetAbbreviationToFind(instrumentation, abbreviations.Select(a => a.Name));
            var enclosingPositions = GetSeparatorAndPositions(instrumentation, abbreviationToFind);

            if (enclosingPositions.leftPosition != -1 && enclosingPositions.rightPosition != -1)
            {
                var keyboardInstrumentation =
                    instrumentation.Substring(enclosingPositions.leftPosition + enclosingPositions.primarySeparator.Length,
                        enclosingPositions.rightPosition - enclosingPositions.leftPosition - enclosingPositions.primarySeparator.Length);

                var instrumentationArray = keyboardInstrumentation.Split(GetSeparators("Tertiary"), StringSplitOptions.None);
                var sectionNumberArray = new string[] { instrumentationArray.Length.ToString() };
                var sectionDoubleArray = new string[] { keyboardInstrumentation };

                if (abbreviationToFind == "")
                {
                    sectionDoubleArray[0] = "";
                    sectionNumberArray[0] = "0";
                }

                AddNumberOfPlayers(sectionIds, sectionNumberArray, sections);
                AddSectionDoubling(sectionIds, sectionDoubleArray, sections);
            }
            else
            {
                var sectionNumberArray = new string[1];
                var sectionDoubleArray = new string[1];

                if (abbreviationToFind == "")
                {
                    sectionDoubleArray[0] = "";
                    sectionNumberArray[0] = "0";
                }

                AddNumberOfPlayers(sectionIds, sectionNumberArray, sections);
                AddSectionDoubling(sectionIds, sectionDoubleArray, sections);
            }
        }

        /// <summary>
        /// Returns the four string counts as one text that the caller splits by the secondary
        /// separators. The fixed results '0 0 0 0' and '2 1 1 1' and the regex result all use
        /// spaces, so they split into four counts only when a space is among the secondary
        /// separators.
        /// </summary>
        private string GetStringSectionCountsString(string instrumentation)
        {
            // If there are no strings, there are no players
            if (instrumentation.Contains("no str"))
            {
                return "0 0 0 0";
            }

            // Both checks are case-sensitive substring tests, so any word that contains 'str'
            // passes this one.
            if (instrumentation.Contains("str") == false)
            {
                return "0 0 0 0";
            }

            // Check if we can extract in either "2111str[5vn.2va.2vc.1db]" or "2111str[vn.va.vc.db]" format
            var strData = ExtractStringInstrumentCounts(instrumentation);
            if (strData != null)
            {
                // For example, 'str[5vn.2va.2vc.1db]' returns '5 2 2 1'.
                var (vn, va, vc, db) = strData.Value;

                return $"{vn} {va} {vc} {db}";
            }

            // Fallback: take the text from the last 'str' to the end. If that text has no bracket,
            // the default of 2 1 1 1 is used.
            var strIndex = instrumentation.LastIndexOf("str");
            var characterString = instrumentation.Substring(strIndex);

            if (IsLeftBracketPresent(characterString) == false)
            {
                return "2 1 1 1";
            }

            // Removes 'str' and every bracket character, leaving the inner counts. With '[' ']' as
            // brackets, 'str[8 6 4 3]' becomes '8 6 4 3'. Any text after the closing bracket stays
            // in the result.
            characterString = characterString.Replace("str", "");
            characterString = ReplaceLeftBrackets(characterString);
            characterString = ReplaceRightBrackets(characterString);

            return characterString;
        }

        /// <summary>
        /// Writes the violin, viola, cello and bass counts in that order. More than four pieces
        /// leaves all four unchanged, fewer pieces sets the missing ones to 0, and a non-numeric
        /// piece keeps that section's old count. Returns the same collection it received.
        /// </summary>
        private ObservableCollection<SectionModel> UpdateStringSections(string instrumentation, ObservableCollection<SectionModel> sections)
        {
            var strEnclosingPositions = GetStringSectionCountsString(instrumentation);

            var stringInstrumentationArray = strEnclosingPositions.Split(GetSeparators("Secondary"), StringSplitOptions.None);

            var sectionIds = new List<Guid>
            {
                Sections.ViolinSectionId,
                Sections.ViolaSectionId,
                Sections.CelloSectionId,
                Sections.BassSectionId,
            };

            AddNumberOfPlayers(sectionIds, stringInstrumentationArray, sections);

            return sections;
        }

        /// <summary>
        /// Extracts the number of each string instrument from a string description.
        /// </summary>
        /// <param name="input">The input string containing string instrument counts.</param>
        /// <returns>A tuple containing the number of each string instrument (violins, violas, cellos, basses) or null if not found.</returns>
        private static (int vn, int va, int vc, int db)? ExtractStringInstrumentCounts(string input)
        {
            // The groups must appear in the order vn, va, vc, db. Each is optional, and the first
            // three end in '.'. A group present without digits counts as 1 and an absent group as
            // 0. 'str[vn.va.vc.db]' gives (1,1,1,1) and 'str[5vn.2vc.1db]' gives (5,0,2,1). An
            // out-of-order list such as 'str[2va.5vn]' does not match, so null is returned.
            // Matching is case-sensitive.
            string pattern = @"str\[(?:(?<vn>\d*)vn\.)?(?:(?<va>\d*)va\.)?(?:(?<vc>\d*)vc\.)?(?:(?<db>\d*)db)?\]";

            // Create regex object
            Regex regex = new Regex(pattern);

            // Attempt to match the input string
            Match match = regex.Match(input);

            // Initialize counts
            int vn = 0, va = 0, vc = 0, db = 0;

            // A null result sends the caller to the bracket fallback in
            // GetStringSectionCountsString.
            if (!match.Success)
            {
                return null;
            }

            // Extract counts if the group is captured
            if (match.Groups["vn"].Success)
            {
                vn = string.IsNullOrEmpty(match.Groups["vn"].Value) ? 1 : int.Parse(match.Groups["vn"].Value);
            }

            if (match.Groups["va"].Success)
            {
                va = string.IsNullOrEmpty(match.Groups["va"].Value) ? 1 : int.Parse(match.Groups["va"].Value);
            }

            if (match.Groups["vc"].Success)
            {
                vc = string.IsNullOrEmpty(match.Groups["vc"].Value) ? 1 : int.Parse(match.Groups["vc"].Value);
            }

            if (match.Groups["db"].Success)
            {
                db = string.IsNullOrEmpty(match.Groups["db"].Value) ? 1 : int.Parse(match.Groups["db"].Value);
            }

            return (vn, va, vc, db);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Writes counts into the sections matched by Id, pairing sectionIds[i] with
        /// sectionArray[i].
        /// </summary>
        private void AddNumberOfPlayers(List<Guid> sectionIds, string[] sectionArray, ObservableCollection<SectionModel> sections)
        {
            // More values than sections is treated as input that does not fit, and nothing is
            // changed.
            if (sectionIds.Count < sectionArray.Length)
            {
                return;
            }

            for (var i = 0; i < sectionIds.Count; i++)
            {
                try
                {
                    // Missing values and nulls become 0, numeric values are stored, and any other
                    // text leaves the existing count. The catch skips an Id that has no matching
                    // section, for which First throws.
                    if (i >= sectionArray.Length)
                        sections.First(s => s.Id == sectionIds[i]).NumberOfPlayersInSection = 0;
                    else if (int.TryParse(sectionArray[i], out var result)) 
                        sections.First(s => s.Id == sectionIds[i]).NumberOfPlayersInSection = result;
                    else if (sectionArray[i] is null)
                        sections.First(s => s.Id == sectionIds[i]).NumberOfPlayersInSection = 0;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Uses the same pairing as AddNumberOfPlayers, but only the first sectionArray.Length
        /// sections are written. Sections without a value keep their doublings, and a null value is
        /// stored as null.
        /// </summary>
        private void AddSectionDoubling(List<Guid> sectionIds, string[] sectionArray, ObservableCollection<SectionModel> sections)
        {
            if (sectionIds.Count < sectionArray.Length)
            {
                return;
            }

            for (var i = 0; i < sectionArray.Length; i++)
            {
                try
                {
                    sections.First(s => s.Id == sectionIds[i]).InstrumentDoublings = sectionArray[i];
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Takes the text before the first left bracket of each entry. Non-numeric text leaves a
        /// null slot, which AddNumberOfPlayers turns into 0. Parsing and reformatting normalises
        /// the number, so '02' becomes '2'.
        /// </summary>
        private string[] GetSectionNumberArray(string[] sectionArray)
        {
            var result = new string[sectionArray.Length];

            for (var i = 0; i < sectionArray.Length; i++)
            {
                var charsBeforeBrackets = GetCharsBeforeBrackets(sectionArray[i]);

                if (int.TryParse(charsBeforeBrackets, out var sectionNumber))
                {
                    result[i] = sectionNumber.ToString();
                }
            }

            return result;
        }

        private string[] GetSectionDoublingArray(string[] sectionArray)
        {
            var result = new string[sectionArray.Length];

            for (var i = 0; i < sectionArray.Length; i++)
            {
                result[i] = GetCharsBetweenBrackets(sectionArray[i]);
            }

            return result;
        }

        /// <summary>
        /// Collects the characters inside brackets. The right-bracket test runs before appending
        /// and the left-bracket test after it, so neither bracket is kept. Several bracketed groups
        /// are concatenated, so '2[a]x[b]' yields 'ab'. An unclosed bracket collects to the end of
        /// the input.
        /// </summary>
        private string GetCharsBetweenBrackets(string input)
        {
            var result = false;
            var characters = string.Empty;
            var leftBracketStr = String.Join("", LeftBrackets);
            var rightBracketStr = String.Join("", RightBrackets);

            foreach (var c in input)
            {
                if (rightBracketStr.IndexOf(c) != -1)
                {
                    result = false;
                }

                if (result == true)
                {
                    characters += c;
                }

                if (leftBracketStr.IndexOf(c) != -1)
                {
                    result = true;
                }
            }

            return characters;
        }

        /// <summary>
        /// Returns everything before the first left bracket, or the whole input when there is no
        /// bracket; '2[pic]' gives '2'.
        /// </summary>
        private string GetCharsBeforeBrackets(string input)
        {
            var result = true;
            var characters = string.Empty;
            var leftBracketStr = String.Join("", LeftBrackets);

            foreach (var c in input)
            {
                if (leftBracketStr.IndexOf(c) != -1)
                {
                    result = false;
                }

                if (result == true)
                {
                    characters += c;
                }
            }

            return characters;
        }

        #region Instrumentation Parsing

        /// <summary>
        /// Finds where an abbreviation sits. Longer items use a plain case-insensitive search. A
        /// one-character item is accepted only where it is not next to a letter, so it is not
        /// matched inside a word.
        /// </summary>
        private int GetCenterItemIndex(string instrumentation, string centerItem)
        {
            if (centerItem.Length != 1)
                return instrumentation.IndexOf(centerItem, StringComparison.OrdinalIgnoreCase);

            var indexList = new List<int>();
            var indexPos = 0;
            var searching = true;

            // Collects every occurrence until IndexOf returns -1, which is added last. The scan
            // below therefore returns -1 when no occurrence stands alone.
            while (searching)
            {
                indexPos = instrumentation.IndexOf(centerItem, indexPos + 1, StringComparison.OrdinalIgnoreCase);
                indexList.Add(indexPos);

                if (indexPos == -1)
                {
                    searching = false;
                }
            }

            if (indexList.Count == 0)
            {
                return -1;
            }

            foreach (var item in indexList)
            {
                if (item == -1)
                {
                    return item;
                }

                // The first occurrence with non-letters on both sides wins. With item 'a' in 'ba
                // a', index 1 follows 'b' and is skipped, so index 3 is returned.
                if (!IsCharacterToLeftAlpha(instrumentation, item) && !IsCharacterToRightAlpha(instrumentation, item))
                {
                    return item;
                }
            }

            return -1;
        }

        /// <summary>
        /// The start of the string counts as not a letter.
        /// </summary>
        private bool IsCharacterToLeftAlpha(string Instrumentation, int possibleCharacterIndex)
        {
            if (possibleCharacterIndex <= 0)
            {
                return false;
            }

            var c = Convert.ToChar(Instrumentation.Substring(possibleCharacterIndex - 1, 1));
            return Char.IsLetter(c);
        }

        /// <summary>
        /// The end of the string counts as not a letter.
        /// </summary>
        private bool IsCharacterToRightAlpha(string instrumentation, int possibleCharacterIndex)
        {
            if (possibleCharacterIndex >= instrumentation.Length - 1)
            {
                return false;
            }

            var c = Convert.ToChar(instrumentation.Substring(possibleCharacterIndex + 1, 1));
            return Char.IsLetter(c);
        }

        /// <summary>
        /// Returns the primary separators around centerItem: the nearest one before it, with its
        /// matched text, and the index of the nearest one after it. An item at the start gets no
        /// left position and an item reaching the end gets no right position. Callers need both
        /// positions, so they treat first and last entries as not found. An empty centerItem is
        /// found at index 0, so it also gets no left position.
        /// </summary>
        private (int leftPosition, int rightPosition, string primarySeparator) GetSeparatorAndPositions(string instrumentation, string centerItem)
        {
            var leftIndex = -1;
            var rightIndex = -1;
            var primarySeparator = string.Empty;
            var centerItemIndex = GetCenterItemIndex(instrumentation, centerItem);

            if (centerItemIndex == -1)
            {
            }
            else if (centerItemIndex == 0)
            {
                rightIndex = GetSuceedingIndexAndSeparator(instrumentation, centerItemIndex).rightIndex;
            }
            else if (centerItemIndex + centerItem.Length >= instrumentation.Length)
            {
                (leftIndex, primarySeparator) = GetPreceedingIndexAndSeparator(instrumentation, centerItemIndex);
            }
            else
            {
                (leftIndex, primarySeparator) = GetPreceedingIndexAndSeparator(instrumentation, centerItemIndex);
                rightIndex = GetSuceedingIndexAndSeparator(instrumentation, centerItemIndex).rightIndex;
            }

            return (leftIndex, rightIndex, primarySeparator);
        }

        /// <summary>
        /// Each separator is used as a regular expression pattern. Matches before findPosition are
        /// keyed by index in a SortedDictionary, which keeps its keys ascending, so the last entry
        /// is the closest preceding separator; its matched text gives the length to skip. Returns
        /// (-1, "") when no separator precedes the position.
        /// </summary>
        private (int leftIndex, string primarySeparator) GetPreceedingIndexAndSeparator(string instrumentation, int findPosition)
        {
            SortedDictionary<int, Match> dict = new SortedDictionary<int, Match>();

            foreach (var ch in GetSeparators("Primary"))
            {
                var mc = Regex.Matches(instrumentation, ch);

                foreach (Match m in mc)
                {
                    if (m.Index < findPosition)
                    {
                        dict.Add(m.Index, m);
                    }
                }
            }

            dict.OrderBy(x => x.Key);

            if (dict.Count > 0)
            {
                return (dict.LastOrDefault().Key, dict.LastOrDefault().Value.Value);
            }

            return (-1, "");
        }

        /// <summary>
        /// Mirror of GetPreceedingIndexAndSeparator for separators after findPosition: the first
        /// sorted entry is the closest following one.
        /// </summary>
        private (int rightIndex, string primarySeparator) GetSuceedingIndexAndSeparator(string instrumentation, int findPosition)
        {
            var dict = new SortedDictionary<int, Match>();

            foreach (var ch in GetSeparators("Primary"))
            {
                var mc = Regex.Matches(instrumentation, ch);

                foreach (Match m in mc)
                {
                    if (m.Index > findPosition)
                    {
                        dict.Add(m.Index, m);
                    }
                }
            }

            dict.OrderBy(x => x.Key);

            if (dict.Count > 0)
            {
                return (dict.FirstOrDefault().Key, dict.FirstOrDefault().Value.Value);
            }

            return (-1, "");
        }

        /// <summary>
        /// Checks each configured left-bracket character on its own.
        /// </summary>
        private bool IsLeftBracketPresent(string input)
        {
            var leftBracketStr = String.Join("", LeftBrackets);

            foreach (var bracket in leftBracketStr)
            {
                if (input.IndexOf(bracket) != -1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same check for the right-bracket characters.
        /// </summary>
        private bool IsRightBracketPresent(string input)
        {
            var rightBracketStr = String.Join("", RightBrackets);

            foreach (var bracket in rightBracketStr)
            {
                if (input.IndexOf(bracket) != -1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes every occurrence of each left-bracket character, or replaces it with
        /// replacementCharacter when one is given.
        /// </summary>
        private string ReplaceLeftBrackets(string input, string replacementCharacter = "")
        {
            var leftBracketString = String.Join("", LeftBrackets);

            foreach (var bracket in leftBracketString)
            {
                input = input.Replace(bracket.ToString(), replacementCharacter);
            }

            return input;
        }

        private string ReplaceRightBrackets(string input, string replacementCharacter = "")
        {
            var rightBracketString = String.Join("", RightBrackets);

            foreach (var bracket in rightBracketString)
            {
                input = input.Replace(bracket.ToString(), replacementCharacter);
            }

            return input;
        }

        /// <summary>
        /// Returns a new array built from the list for the named tier; an unrecognised tier name
        /// gives an empty array.
        /// </summary>
        private string[] GetSeparators(string separatorOrder)
        {
            return separatorOrder switch
            {
                "Primary" => PrimaryInstrumentationSeparators.ToArray(),
                "Secondary" => SecondaryInstrumentationSeparators.ToArray(),
                "Tertiary" => TertiaryInstrumentationSeparators.ToArray(),
                _ => Array.Empty<string>()
            };
        }

        /// <summary>
        /// True when any separator of the tier occurs anywhere in input.
        /// </summary>
        private bool IsSeparatorPresent(string input, string separatorOrder)
        {
            var separators = GetSeparators(separatorOrder);

            foreach (var separator in separators)
            {
                if (input.IndexOf(separator) != -1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first abbreviation, in the order supplied, that occurs anywhere in the
        /// string. The comparison is case-insensitive and ignores word boundaries, so an
        /// abbreviation inside a longer word also counts. Returns an empty string when none occurs,
        /// and the callers then end up writing zero counts.
        /// </summary>
        private string GetAbbreviationToFind(string instrumentation, IEnumerable<string> abbreviations)
        {
            foreach (var abbreviation in abbreviations)
            {
                if (instrumentation.IndexOf(abbreviation, StringComparison.OrdinalIgnoreCase) != -1)
                {
                    return abbreviation;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// True only when all five configured lists have at least one entry.
        /// </summary>
        private bool IsPunctuationInitialised()
        {
            if (PrimaryInstrumentationSeparators.Count == 0)
            {
                return false;
            }

            if (SecondaryInstrumentationSeparators.Count == 0)
            {
                return false;
            }

            if (TertiaryInstrumentationSeparators.Count == 0)
            {
                return false;
            }

            if (LeftBrackets.Count == 0)
            {
                return false;
            }

            if (RightBrackets.Count == 0)
            {
                return false;
            }

            return true;
        }

        #endregion

        #endregion

        #region Build instrumentation string

        /// <summary>
        /// Each family appends to its own fragment in collection order, and the fragments are then
        /// joined in a fixed family order. Flutes must come before the other woodwinds, and timpani
        /// before percussion, to get the joins in this example. Flute 2 with doubling 'pic', oboe,
        /// clarinet and bassoon 2, brass 4,3,3,1, timpani 1, percussion 3, harp 1 and strings
        /// 8,6,4,3 give '2[pic] 2 2 2 - 4 3 3 1 - Timp+3 - hp - str[8 6 4 3]'.
        /// </summary>
        public string BuildInstrumentationString(ObservableCollection<SectionModel> sections)
        {
            string WoodwindSection = string.Empty;
            string BrassSection = string.Empty;
            string SaxophoneSection = string.Empty;
            string PercussionSection = string.Empty;
            string GuitarSection = string.Empty;
            string HarpSection = string.Empty;
            string KeyboardSection = string.Empty;
            string StringSection = string.Empty;
            string InstrumentationString = string.Empty;

            foreach (var section in sections)
            {
                if (section.Family.Id == Families.WoodwindFamilyId)
                {
                    if (section.Id != Sections.SaxophoneSectionId)
                    {
                        if (section.Id == Sections.FluteSectionId)
                        {
                            // The flute starts the woodwind fragment with no separator; every
                            // other non-saxophone woodwind is prefixed with a space.
                            WoodwindSection += BuildSectionInstrumentationString(section, LeftBracket, RightBracket);
                        }
                        else
                        {
                            WoodwindSection = WoodwindSection + SecondarySeparator + BuildSectionInstrumentationString(section, LeftBracket, RightBracket);
                        }
                    }
                    else
                    {
                        // Saxophones belong to the woodwind family but are written as their own
                        // primary-separated entry, copied verbatim from the stored doubling text.
                        if (section.NumberOfPlayersInSection != 0)
                        {
                            SaxophoneSection = SaxophoneSection + PrimarySeparator + section.InstrumentDoublings;
                        }
                    }
                }
                else if (section.Family.Id == Families.BrassFamilyId)
                {
                    if (section.Id == Sections.HornSectionId)
                    {
                        // The horn entry opens the brass fragment with the primary separator, so
                        // the brass block follows the woodwinds as a separate entry.
                        BrassSection += PrimarySeparator;
                        BrassSection += BuildSectionInstrumentationString(section, LeftBracket, RightBracket);
                    }
                    else
                    {
                        BrassSection = BrassSection + SecondarySeparator + BuildSectionInstrumentationString(section, LeftBracket, RightBracket);
                    }
                }
                else if (section.Family.Id == Families.PercussionFamilyId)
                {
                    if (section.Id == Sections.TimpaniSectionId)
                    {
                        var secNumberOfPlayers = section.NumberOfPlayersInSection;

                        // A count of 0 writes nothing, 1 writes 'Timp', and larger counts put the
                        // number in front, so 2 gives ' - 2Timp'.
                        switch (secNumberOfPlayers)
                        {
                            case 0:
                                break;
                            case 1:
                                PercussionSection = PercussionSection + PrimarySeparator + "Timp";
                                break;
                            default:
                                PercussionSection = PercussionSection + PrimarySeparator + section.NumberOfPlayersInSection.ToString() + "Timp";
                                break;
                        }
                    }
                    else if (section.Id == Sections.PercussionSectionId)
                    {
                        // When a timpani entry already exists, percussion joins it as '+n';
                        // otherwise percussion becomes its own entry, such as ' - 3perc'.
                        if (PercussionSection.IndexOf("Timp") != -1)
                        {
                            if (section.NumberOfPlayersInSection != 0)
                            {
                                PercussionSection = PercussionSection + "+" + section.NumberOfPlayersInSection.ToString();
                            }
                        }
                        else
                        {
                            if (section.NumberOfPlayersInSection != 0)
                            {
                                PercussionSection = PercussionSection + PrimarySeparator + section.NumberOfPlayersInSection.ToString() + "perc";
                            }
                        }
                    }
                }
                else if (section.Family.Id == Families.GuitarFamilyId)
                {
                    // Like saxophones, guitars and keyboards are written as their stored doubling
                    // text whenever the count is not zero.
                    if (section.NumberOfPlayersInSection != 0)
                    {
                        GuitarSection = GuitarSection + PrimarySeparator + section.InstrumentDoublings;
                    }
                }
                else if (section.Family.Id == Families.HarpFamilyId)
                {
                    // Same rule as timpani, using 'hp'.
                    switch (section.NumberOfPlayersInSection)
                    {
                        case 0:
                            break;
                        case 1:
                            HarpSection = HarpSection + PrimarySeparator + "hp";
                            break;
                        default:
                            HarpSection = HarpSection + PrimarySeparator + section.NumberOfPlayersInSection.ToString() + "hp";
                            break;
                    }
                }
                else if (section.Family.Id == Families.KeyboardFamilyId)
                {
                    if (section.NumberOfPlayersInSection != 0)
                    {
                        KeyboardSection = KeyboardSection + PrimarySeparator + section.InstrumentDoublings;
                    }
                }
                else if (section.Family.Id == Families.StringsFamilyId)
                {
                    if (section.Id == Sections.ViolinSectionId)
                    {
                        // Violins open ' - str[' and basses close the bracket, so all four string
                        // sections must be present, in violin-to-bass order, to produce a complete
                        // bracket.
                        StringSection = StringSection + PrimarySeparator + "str" + LeftBracket + section.NumberOfPlayersInSection.ToString();
                    }
                    else if (section.Id == Sections.ViolaSectionId)
                    {
                        StringSection = StringSection + SecondarySeparator + section.NumberOfPlayersInSection.ToString();
                    }
                    else if (section.Id == Sections.CelloSectionId)
                    {
                        StringSection = StringSection + SecondarySeparator + section.NumberOfPlayersInSection.ToString();
                    }
                    else if (section.Id == Sections.BassSectionId)
                    {
                        StringSection = StringSection + SecondarySeparator + section.NumberOfPlayersInSection.ToString() + RightBracket;
                    }
                }
            }

            // The fragments are joined in this fixed order whatever the order of the collection.
            // The brass fragment opens with the primary separator when the horn comes first, and
            // every other non-empty fragment after the woodwinds starts with one.
            InstrumentationString = WoodwindSection
                + BrassSection
                + SaxophoneSection
                + PercussionSection
                + GuitarSection
                + HarpSection
                + KeyboardSection
                + StringSection;

            return InstrumentationString;
        }

        /// <summary>
        /// Writes the count, adding bracketed doublings only when the doubling text is non-empty
        /// and the count is non-zero. A count of 2 with 'pic' gives '2[pic]', while 0 with 'pic'
        /// gives just '0'.
        /// </summary>
        private string BuildSectionInstrumentationString(ISection section, string leftBracket, string rightBracket)
        {
            if (section.InstrumentDoublings != "" && section.InstrumentDoublings != null && section.NumberOfPlayersInSection != 0)
            {
                return section.NumberOfPlayersInSection.ToString() + leftBracket + section.InstrumentDoublings + rightBracket;
            }
            else
            {
                return section.NumberOfPlayersInSection.ToString();
            }
        }

        #endregion
    }
}
