/*
 * Holds one player's numbering and builds that player's full and abbreviated part names. Orchestra
 * and section numbers are offered as plain, zero-padded and letter strings, each followed by the
 * sub-number text, and every setter raises notifications for all the strings derived from it.
 * SetPartAbbreviationsAndInstruments is the entry point for names: a custom name wins; otherwise
 * two parallel pipelines turn instrument texts or the section name into an abbreviated and a full
 * name, then add sub-numbers, doubling joins and an overdub suffix. Section must be assigned
 * before names are built, because both pipelines read it.
 */
using System.Globalization;
using rallezo.Infrastructure.Conversion;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Printing;
using ReactiveUI;
using static rallezo.Domain.Entities.FileNameNumberStyleExtensions;
using rallezo.Domain.Entities;

namespace rallezo.Services.InstrumentsAndSections.Models
{
    public class PlayerModel : ReactiveObject, IPlayer
    {
        private SectionModel _section;
        private int _playerWithinOrchestraIndex;
        private int _playerWithinSectionIndex;
        /// <summary>
        /// Null until PlayerWithinSectionNumberIndex is set; until then the section number falls
        /// back to _playerWithinSectionIndex.
        /// </summary>
        private int? _playerWithinSectionNumberIndex;
        private int _playerWithinSectionGroupIndex;
        private string _playerWithinSectionGroupNumber = "";
        /// <summary>
        /// These three settings are replaced on every SetPartAbbreviationsAndInstruments call, and
        /// later helpers read them from here.
        /// </summary>
        private PartDesignationPatterns _designationPatterns = PartDesignationPatterns.Untranslated;
        private SubNumberFormat _nameSubNumbers = SubNumberFormat.Default;
        /// <summary>
        /// Sub-number given to the first instrument when it has none of its own, and to a name
        /// built from the section alone.
        /// </summary>
        private int _mainNameSubNumber;
        private string _partInstruments = "";
        private string _partAbbreviations = "";
        private bool _isOverdub;
        private int _overdubNumber;
        /// <summary>
        /// Appended to every orchestra and section number string, so changing it must notify all of
        /// them.
        /// </summary>
        private string _subNumberText = string.Empty;
        private int _subNumberValue;
        private int _subNumber;
        private bool _numberedWithPrevious;
        public IReadOnlyList<PrintablePart> PrintableParts { get; set; } = Array.Empty<PrintablePart>();
        /// <summary>
        /// Starts at 1 and is only stored and notified here.
        /// </summary>
        private int _combinedCount = 1;
        private int _numbersSkippedAfter;
        private int _numbersSkippedBefore;
        
        /// <summary>
        /// Leaves Section null, so Section must be set before any name is built.
        /// </summary>
        public PlayerModel()
        {
        }

        public PlayerModel(SectionModel section, int playerWithinOrchestraIndex, int playerWithinSectionIndex) : this()
        {
            _section = section;
            _playerWithinOrchestraIndex = playerWithinOrchestraIndex;
            _playerWithinSectionIndex = playerWithinSectionIndex;
        }

        public SectionModel Section { get => _section; set => this.RaiseAndSetIfChanged(ref _section, value); }

        public int PlayerWithinOrchestraIndex
        {
            get => _playerWithinOrchestraIndex;
            set
            {
                // RaiseAndSetIfChanged notifies only on a real change, but the four derived-string
                // notifications below fire on every set.
                this.RaiseAndSetIfChanged(ref _playerWithinOrchestraIndex, value);
                this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumber));
                this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberWith0Padding));
                this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberLetters));
                this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberLettersWithZContinuing));
            }
        }
        /// <summary>
        /// For example, index 3 with sub-number text "a" gives "3a"; the padded and letter forms
        /// format the same index through FileNameNumberStyle.
        /// </summary>
        public string PlayerWithinOrchestraNumber => $"{_playerWithinOrchestraIndex}{_subNumberText}";

        public string PlayerWithinOrchestraNumberWith0Padding => $"{FileNameNumberStyle.NumberWithZeroPadding.ToNumberString(_playerWithinOrchestraIndex)}{_subNumberText}";

        public string PlayerWithinOrchestraNumberLetters => $"{FileNameNumberStyle.Letters.ToNumberString(_playerWithinOrchestraIndex)}{_subNumberText}";

        public string PlayerWithinOrchestraNumberLettersWithZContinuing => $"{FileNameNumberStyle.LettersWithZContinuing.ToNumberString(_playerWithinOrchestraIndex)}{_subNumberText}";

        public int PlayerWithinSectionIndex
        {
            get => _playerWithinSectionIndex;
            set
            {
                this.RaiseAndSetIfChanged(ref _playerWithinSectionIndex, value);
                RaiseSectionNumbersChanged();
                // PartInstruments is notified here, but its text keeps its last built value until
                // a name builder runs again.
                this.RaisePropertyChanged(nameof(PartInstruments));
            }
        }
        public int PlayerWithinSectionNumberIndex
        {
            // For example, with no explicit number index and a section index of 2, all section
            // number strings use 2.
            get => _playerWithinSectionNumberIndex ?? _playerWithinSectionIndex;
            set
            {
                // Assigned without an equality check, so every set raises the section
                // notifications, even when the value is unchanged.
                _playerWithinSectionNumberIndex = value;
                RaiseSectionNumbersChanged();
            }
        }
        public string PlayerWithinSectionNumber => $"{PlayerWithinSectionNumberIndex}{_subNumberText}";

        public string PlayerWithinSectionNumberWith0Padding => $"{FileNameNumberStyle.NumberWithZeroPadding.ToNumberString(PlayerWithinSectionNumberIndex)}{_subNumberText}";

        public string PlayerWithinSectionNumberLetters => $"{FileNameNumberStyle.Letters.ToNumberString(PlayerWithinSectionNumberIndex)}{_subNumberText}";

        public string PlayerWithinSectionNumberLettersWithZContinuing => $"{FileNameNumberStyle.LettersWithZContinuing.ToNumberString(PlayerWithinSectionNumberIndex)}{_subNumberText}";

        private void RaiseSectionNumbersChanged()
        {
            this.RaisePropertyChanged(nameof(PlayerWithinSectionNumberIndex));
            this.RaisePropertyChanged(nameof(PlayerWithinSectionNumber));
            this.RaisePropertyChanged(nameof(PlayerWithinSectionNumberWith0Padding));
            this.RaisePropertyChanged(nameof(PlayerWithinSectionNumberLetters));
            this.RaisePropertyChanged(nameof(PlayerWithinSectionNumberLettersWithZContinuing));
        }

        /// <summary>
        /// Read-only; the text changes only through SetCombinedPartText or
        /// SetPartAbbreviationsAndInstruments.
        /// </summary>
        public string PartInstruments
        {
            get => _partInstruments;
        }

        public string PartAbbreviations
        {
            get => _partAbbreviations;
        }

        public bool IsOverdub
        {
            get => _isOverdub; set => this.RaiseAndSetIfChanged(ref _isOverdub, value);
        }

        public int OverdubNumber
        {
            get => _overdubNumber; set => this.RaiseAndSetIfChanged(ref _overdubNumber, value);
        }

        public string SubNumberText
        {
            get => _subNumberText;
            set
            {
                this.RaiseAndSetIfChanged(ref _subNumberText, value);

                // Anything derived from the sub-number must refresh.
                this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumber));
                this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberWith0Padding));
                this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberLetters));
                this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberLettersWithZContinuing));
                RaiseSectionNumbersChanged();
            }
        }

        public int SubNumberValue
        {
            get => _subNumberValue; set => this.RaiseAndSetIfChanged(ref _subNumberValue, value);
        }

        public int SubNumber
        {
            get => _subNumber; set => this.RaiseAndSetIfChanged(ref _subNumber, value);
        }

        public bool NumberedWithPrevious
        {
            get => _numberedWithPrevious; set => this.RaiseAndSetIfChanged(ref _numberedWithPrevious, value);
        }

        public int CombinedCount
        {
            get => _combinedCount; set => this.RaiseAndSetIfChanged(ref _combinedCount, value);
        }

        public int NumbersSkippedAfter
        {
            get => _numbersSkippedAfter;
            set => this.RaiseAndSetIfChanged(ref _numbersSkippedAfter, value);
        }

        public void SetCombinedPartText(string partInstruments, string partAbbreviations)
        {
            // Stores both texts exactly as given, skipping the formatting pipeline, and leaves the
            // designation and sub-number settings as they were.
            _partInstruments = partInstruments;
            _partAbbreviations = partAbbreviations;
            this.RaisePropertyChanged(nameof(PartInstruments));
            this.RaisePropertyChanged(nameof(PartAbbreviations));
        }

        public int NumbersSkippedBefore
        {
            get => _numbersSkippedBefore;
            set => this.RaiseAndSetIfChanged(ref _numbersSkippedBefore, value);
        }

        /// <summary>
        /// Both names are rebuilt on every call, and PropertyChanged is raised for both at the end,
        /// whichever path ran.
        /// </summary>
        public void SetPartAbbreviationsAndInstruments(
            PlayerSpec part,
            IEnumerable<InstrumentAbbreviationModel> abbreviations,
            string doublingText,
            string instrumentAndNumberSeparator,
            bool useRomanNumbers,
            string overdubAbbreviation,
            CultureInfo culture,
            PartDesignationPatterns designationPatterns = null,
            SubNumberFormat nameSubNumbers = null,
            int mainNameSubNumber = 0)
        {
            // Null arguments fall back to the defaults, so settings from an earlier call never
            // carry over.
            _designationPatterns = designationPatterns ?? PartDesignationPatterns.Untranslated;
            _nameSubNumbers = nameSubNumbers ?? SubNumberFormat.Default;
            _mainNameSubNumber = mainNameSubNumber;
            // A custom name becomes both names, trimmed and unchanged; no designation, sub-number
            // or overdub suffix is added on this path.
            if (!string.IsNullOrWhiteSpace(part.CustomName))
            {
                _partInstruments = part.CustomName.Trim();
                _partAbbreviations = _partInstruments;
            }
            else
            {
                // The two builders are independent and each rereads Section, so their order does
                // not matter.
                SetPartAbbreviations(part, abbreviations, doublingText, instrumentAndNumberSeparator, useRomanNumbers, overdubAbbreviation, culture);
                SetPartInstruments(part, abbreviations, doublingText, instrumentAndNumberSeparator, useRomanNumbers, overdubAbbreviation, culture);
            }
            
            this.RaisePropertyChanged(nameof(PartInstruments));
            this.RaisePropertyChanged(nameof(PartAbbreviations));
        }
        private void SetPartAbbreviations(PlayerSpec part, IEnumerable<InstrumentAbbreviationModel> abbreviations, string doublingText, string instrumentAndNumberSeparator, bool useRomanNumbers, string overdubAbbreviation, CultureInfo culture)
        {
            // Each instrument's text runs through matching, separator cleanup, Roman numerals,
            // designation and solo prefix; sub-numbers and joins come afterwards.
            var sectionText = Section.GetAbbreviation(culture).Name;
            // Falls to the section-only name further below when there is no instrument text to
            // work from.
            if (HasPartText(part))
            {
                var texts = part.Instruments.Select(i => i.Text).ToArray();
                for (int i = 0; i < texts.Length; i++)
                {
                    // An instrument with a PartNumber is shown as a numbered section part and
                    // skips the rest of this loop. Only the instrument at SectionPartIndex gets
                    // the designation that Section.ResolvePart picks.
                    if (part.Instruments[i].PartNumber is int globalPos)
                    {
                        texts[i] = BuildSectionPart(part, globalPos, texts[i], sectionText, true, i == part.SectionPartIndex, instrumentAndNumberSeparator, useRomanNumbers, culture);
                        continue;
                    }
                    texts[i] = texts[i].Trim();
                    // A match by instrument id takes priority and uses that instrument's
                    // abbreviation followed by the reference's Number.
                    var matchingInstrument = FindInstrument(part.Instruments[i], abbreviations);
                    if (matchingInstrument is not null)
                        texts[i] = matchingInstrument.GetAbbreviation(culture).Name + part.Instruments[i].Number;
                    else
                    {
                        // Otherwise abbreviations are tried in preference order. The first name
                        // found as a whole word (not touching ASCII letters, any case) has every
                        // occurrence replaced by its instrument's abbreviation, and break means
                        // only that one abbreviation is applied.
                        foreach (var abbreviation in InstrumentPreference.InPreferenceOrder(abbreviations, Section))
                        {
                            var pattern = @"(?<![a-zA-Z])" + System.Text.RegularExpressions.Regex.Escape(abbreviation.Name) + @"(?![a-zA-Z])";
                            var match = System.Text.RegularExpressions.Regex.Match(texts[i], pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (match.Success)
                            {
                                texts[i] = System.Text.RegularExpressions.Regex.Replace(texts[i], pattern, abbreviation.Instrument.GetAbbreviation(culture).Name, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                break;
                            }
                        }
                    }
                    // After substitution, runs of non-letter, non-digit characters other than
                    // joiners collapse into the separator; with separator " ", "Fl.  2" becomes
                    // "Fl 2".
                    texts[i] = ReplaceNonAlphaCharactersExceptJoiners(texts[i], instrumentAndNumberSeparator);
                    // Then an ASCII letter followed directly by a digit gets the separator between
                    // them: "Fl2" becomes "Fl 2".
                    texts[i] = InsertMissingSeperatorStrings(texts[i], instrumentAndNumberSeparator);
                    // Runs after the separator steps, so each digit run is converted as one
                    // number.
                    if (useRomanNumbers)
                        texts[i] = ReplaceNumbersWithRomanNumerals(texts[i]);
                    // The designation is applied to the text after Roman conversion, and before
                    // the sub-number is added.
                    var wordDesignation = DesignationOf(part, i);
                    if (wordDesignation != PartDesignation.None)
                        texts[i] = _designationPatterns.Format(wordDesignation, texts[i], true, culture);
                    // In the soloist section, every text except one designated Solo gets a "Solo"
                    // prefix joined by the separator.
                    if (Section.Role == SectionRole.Soloist && wordDesignation != PartDesignation.Solo)
                        texts[i] = "Solo" + instrumentAndNumberSeparator + texts[i];
                }

                // Sub-numbers are added only after every text is finished, so designation patterns
                // never wrap the sub-number.
                for (int i = 0; i < texts.Length; i++)
                    texts[i] = WithNameSubNumber(texts[i], NameSubNumberOf(part, i), instrumentAndNumberSeparator, useRomanNumbers);
                // One text stands alone; two are joined by doublingText; more add each further
                // text after "," plus the separator. With doublingText " & " and separator " ",
                // texts A, B, C give "A & B, C".
                if (texts.Length == 1)
                    _partAbbreviations = texts[0];
                else if (texts.Length == 2)
                    _partAbbreviations = texts[0] + doublingText + texts[1];
                else if (texts.Length > 2)
                {
                    var result = texts[0] + doublingText + texts[1];
                    for (int i = 2; i < texts.Length; i++)
                        result += "," + instrumentAndNumberSeparator + texts[i];
                    _partAbbreviations = result;
                }
                else
                    _partAbbreviations = "";
            }
            else
            {
                // Without instrument text, the name comes from the section;
                // PlayerWithinSectionIndex serves as both the position and the number text, and
                // overdubs leave the part number out.
                _partAbbreviations = WithNameSubNumber(
                    BuildSectionPart(part, PlayerWithinSectionIndex, PlayerWithinSectionIndex.ToString(), sectionText, true, true, instrumentAndNumberSeparator, useRomanNumbers, culture, withPartNumber: !part.IsOverdub),
                    _mainNameSubNumber, instrumentAndNumberSeparator, useRomanNumbers);
            }

            // The overdub suffix is added after everything else: with separator " ", overdub
            // abbreviation "OD" and OverdubNumber 2 without Roman numerals, "Hn 1" becomes "Hn 1
            // OD 2".
            if (IsOverdub)
            {
                var overdubText = useRomanNumbers ? Roman.ToRoman(OverdubNumber) : OverdubNumber.ToString();
                _partAbbreviations = $"{_partAbbreviations}{instrumentAndNumberSeparator}{overdubAbbreviation}{instrumentAndNumberSeparator}{overdubText}";
            }
        }

        /// <summary>
        /// Mirrors SetPartAbbreviations step for step, but uses full names (GetName) and
        /// unabbreviated designation patterns, so a change to one pipeline must be repeated in the
        /// other.
        /// </summary>
        private void SetPartInstruments(PlayerSpec part, IEnumerable<InstrumentAbbreviationModel> abbreviations, string doublingText, string instrumentAndNumberSeparator, bool useRomanNumbers, string overdubAbbreviation, CultureInfo culture)
        {
            var sectionText = Section.GetName(culture).Name;
            if (HasPartText(part))
            {
                var texts = part.Instruments.Select(i => i.Text).ToArray();
                for (int i = 0; i < texts.Length; i++)
                {
                    if (part.Instruments[i].PartNumber is int globalPos)
                    {
                        texts[i] = BuildSectionPart(part, globalPos, texts[i], sectionText, false, i == part.SectionPartIndex, instrumentAndNumberSeparator, useRomanNumbers, culture);
                        continue;
                    }
                    texts[i] = texts[i].Trim();
                    var matchingInstrument = FindInstrument(part.Instruments[i], abbreviations);
                    if (matchingInstrument is not null)
                        texts[i] = matchingInstrument.GetName(culture).Name + part.Instruments[i].Number;
                    else
                    {
                        foreach (var abbreviation in InstrumentPreference.InPreferenceOrder(abbreviations, Section))
                        {
                            // The search still uses abbreviation names from the input text, but
                            // the replacement is the instrument's full name.
                            var pattern = @"(?<![a-zA-Z])" + System.Text.RegularExpressions.Regex.Escape(abbreviation.Name) + @"(?![a-zA-Z])";
                            var match = System.Text.RegularExpressions.Regex.Match(texts[i], pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (match.Success)
                            {
                                texts[i] = System.Text.RegularExpressions.Regex.Replace(texts[i], pattern, abbreviation.Instrument.GetName(culture).Name, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                break;
                            }
                        }
                    }
                    texts[i] = ReplaceNonAlphaCharactersExceptJoiners(texts[i], instrumentAndNumberSeparator);
                    texts[i] = InsertMissingSeperatorStrings(texts[i], instrumentAndNumberSeparator);
                    if (useRomanNumbers)
                        texts[i] = ReplaceNumbersWithRomanNumerals(texts[i]);
                    var wordDesignation = DesignationOf(part, i);
                    if (wordDesignation != PartDesignation.None)
                        texts[i] = _designationPatterns.Format(wordDesignation, texts[i], false, culture);
                    if (Section.Role == SectionRole.Soloist && wordDesignation != PartDesignation.Solo)
                        texts[i] = "Solo" + instrumentAndNumberSeparator + texts[i];
                }

                for (int i = 0; i < texts.Length; i++)
                    texts[i] = WithNameSubNumber(texts[i], NameSubNumberOf(part, i), instrumentAndNumberSeparator, useRomanNumbers);
                if (texts.Length == 1)
                    _partInstruments = texts[0];
                else if (texts.Length == 2)
                    _partInstruments = texts[0] + doublingText + texts[1];
                else if (texts.Length > 2)
                {
                    var result = texts[0] + doublingText + texts[1];
                    for (int i = 2; i < texts.Length; i++)
                        result += "," + instrumentAndNumberSeparator + texts[i];
                    _partInstruments = result;
                }
                else
                    _partInstruments = "";
            }
            else
            {
                _partInstruments = WithNameSubNumber(
                    BuildSectionPart(part, PlayerWithinSectionIndex, PlayerWithinSectionIndex.ToString(), sectionText, false, true, instrumentAndNumberSeparator, useRomanNumbers, culture, withPartNumber: !part.IsOverdub),
                    _mainNameSubNumber, instrumentAndNumberSeparator, useRomanNumbers);
            }

            if (IsOverdub)
            {
                var overdubText = useRomanNumbers ? Roman.ToRoman(OverdubNumber) : OverdubNumber.ToString();
                _partInstruments = $"{_partInstruments}{instrumentAndNumberSeparator}{overdubAbbreviation}{instrumentAndNumberSeparator}{overdubText}";
            }
        }

        /// <summary>
        /// Builds a section-based name for a position. When designate is false, no ResolvePart call
        /// is made and partIndex equals position.
        /// </summary>
        private string BuildSectionPart(PlayerSpec part, int position, string numberText, string sectionText, bool abbreviated, bool designate, string instrumentAndNumberSeparator, bool useRomanNumbers, CultureInfo culture, bool withPartNumber = true)
        {
            (PartDesignation designation, int partIndex) = designate
                ? Section.ResolvePart(part, position)
                : (PartDesignation.None, position);
            // Returns an empty name when there is no section text or the section has no players.
            if (sectionText is null || Section.NumberOfPlayersInSection < 1)
                return "";
            else if (!withPartNumber)
            {
                // The overdub path shows the part's DisplayNumber only when the part has a
                // designation and a display number; otherwise it shows the section name alone.
                var bare = part.Designation != PartDesignation.None && part.DisplayNumber is int dn
                    ? sectionText + instrumentAndNumberSeparator + (useRomanNumbers ? Roman.ToRoman(dn) : dn.ToString())
                    : sectionText;
                // The designation pattern wraps the bare name only when this part is designated
                // and ResolvePart found a designation.
                return designate && designation != PartDesignation.None ? _designationPatterns.Format(designation, bare, abbreviated, culture) : bare;
            }
            else if (designation != PartDesignation.None)
            {
                // A designated part shows a number only when the resolved index is positive; index
                // 0 leaves just the section text to be wrapped.
                var unnumbered = partIndex > 0
                    ? sectionText + instrumentAndNumberSeparator + (useRomanNumbers ? Roman.ToRoman(partIndex) : partIndex.ToString())
                    : sectionText;
                return designate ? _designationPatterns.Format(designation, unnumbered, abbreviated, culture) : unnumbered;
            }
            else if (Section.NumberOfPlayersInSection == 1 && partIndex == 1) // a whole single-player section shows the bare name
                return sectionText;
            else
            {
                // Roman numerals take precedence. Otherwise the caller's number text is kept when
                // the resolved index equals the position, or else the resolved index is printed;
                // with section "Hn", separator " " and index 3 this gives "Hn 3".
                var orPart = useRomanNumbers ? Roman.ToRoman(partIndex) : partIndex == position ? numberText : partIndex.ToString();
                return sectionText + instrumentAndNumberSeparator + orPart;
            }
        }

        /// <summary>
        /// Returns the instrument's own designation if it has one. Otherwise the part's designation
        /// applies, but only to the first instrument and only when SectionPartIndex is negative.
        /// </summary>
        private static PartDesignation DesignationOf(PlayerSpec part, int index)
        {
            var instrumentDesignation = part.Instruments[index].Designation;
            if (instrumentDesignation != PartDesignation.None)
                return instrumentDesignation;
            return index == 0 && part.SectionPartIndex < 0 ? part.Designation : PartDesignation.None;
        }

        /// <summary>
        /// For example, with _mainNameSubNumber 2, the first instrument without its own sub-number
        /// gets 2, and a later one without its own gets 0.
        /// </summary>
        private int NameSubNumberOf(PlayerSpec part, int index)
        {
            var number = part.Instruments[index].SubNumber;
            return number > 0 ? number : index == 0 ? _mainNameSubNumber : 0;
        }

        /// <summary>
        /// Leaves the text unchanged when the formatted suffix or the text is empty.
        /// </summary>
        private string WithNameSubNumber(string text, int subNumber, string instrumentAndNumberSeparator, bool useRomanNumbers)
        {
            var suffix = _nameSubNumbers.Format(subNumber);
            if (suffix.Length == 0 || text.Length == 0)
                return text;
            // The suffix attaches directly after a trailing digit or, with Roman numerals on,
            // after a trailing run of I, V, X, L, C, D, M not preceded by a letter; otherwise the
            // separator goes between. With suffix "a", "Fl 2" becomes "Fl 2a" and "Fl" becomes "Fl
            // a".
            return char.IsDigit(text[text.Length - 1]) || (useRomanNumbers && System.Text.RegularExpressions.Regex.IsMatch(text, @"(?<![\p{L}])[IVXLCDM]+$"))
                ? text + suffix
                : text + instrumentAndNumberSeparator + suffix;
        }

        private static InstrumentModel FindInstrument(InstrumentRef reference, IEnumerable<InstrumentAbbreviationModel> abbreviations)
        {
            // Only references with an InstrumentId can match; returns the first abbreviation whose
            // instrument has that id, or null when none does.
            return reference.InstrumentId is { } instrumentId
                ? abbreviations.FirstOrDefault(a => a.Instrument.Id == instrumentId)?.Instrument
                : null;
        }

        private static bool HasPartText(PlayerSpec part)
        {
            // The texts are joined with "/", so with two or more instruments this is true even if
            // every text is blank; it is false only for no instruments or a single blank text.
            return !string.IsNullOrWhiteSpace(string.Join("/", part.Instruments.Select(i => i.Text)));
        }

        private static string ReplaceNonAlphaCharactersExceptJoiners(string input, string replacementString)
        {
            // Treat NFD and NFC equally by normalizing to NFC before matching.
            var normalized = input.Normalize(System.Text.NormalizationForm.FormC);

            // \p{L}  = any kind of letter (including accented & non‑Latin)
            // \p{M}  = combining marks (needed so the NFD sequence stays together)
            // \p{Nd} = decimal digits
            char[] preferredJoinerCharacters = ['&', '/', '+', '\'', '’'];
            // Escaped so that the joiners are taken literally inside the character class below.
            var joinerPattern = System.Text.RegularExpressions.Regex.Escape(new string(preferredJoinerCharacters));
            // Whitespace is matched explicitly, so it is replaced too, and a whole run of
            // separators and punctuation becomes a single replacement.
            var pattern       = @"(?:[^\p{L}\p{M}\p{Nd}" + joinerPattern + @"]|\s)+";

            // Perform the replacement
            return System.Text.RegularExpressions.Regex.Replace(normalized, pattern, replacementString);
        }

        private static string InsertMissingSeperatorStrings(string input, string replacementString)
        {
            // Only an ASCII letter directly followed by a digit counts; accented letters before a
            // digit get no separator.
            var pattern = @"(?<=[a-zA-Z])(?=\d)";
            return System.Text.RegularExpressions.Regex.Replace(input, pattern, replacementString);
        }

        private static string ReplaceNumbersWithRomanNumerals(string input)
        {
            // Each run of digits is passed whole to Roman.ToRoman, so "12" is converted as one
            // number, not as 1 and 2.
            return System.Text.RegularExpressions.Regex.Replace(input, @"\d+", match => Roman.ToRoman(match.Value));
        }
        
        /// <summary>
        /// Both group values change only through SetSectionGroupNumber.
        /// </summary>
        public int PlayerWithinSectionGroupIndex => _playerWithinSectionGroupIndex;

        public string PlayerWithinSectionGroupNumber => _playerWithinSectionGroupNumber;

        public void SetSectionGroupNumber(int index, string formattedNumber)
        {
            // The index must be at least 1 and the formatted number must not be blank; either
            // failure throws before anything is stored.
            if (index < 1)
                throw new ArgumentOutOfRangeException(nameof(index));
            if (string.IsNullOrWhiteSpace(formattedNumber))
                throw new ArgumentException("A formatted group number is required.");

            // Raise property changed events only if a corresponding value has changed (reactive), by caching value before updating.
            var indexDidChange = _playerWithinSectionGroupIndex != index;
            var numberDidChange = _playerWithinSectionGroupNumber != formattedNumber;
            _playerWithinSectionGroupIndex = index;
            _playerWithinSectionGroupNumber = formattedNumber;
            if (indexDidChange)
                this.RaisePropertyChanged(nameof(PlayerWithinSectionGroupIndex));
            if (numberDidChange)
                this.RaisePropertyChanged(nameof(PlayerWithinSectionGroupNumber));
        }
    }
}
