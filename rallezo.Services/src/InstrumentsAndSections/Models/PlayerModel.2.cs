/*
 * Represents one player's seat in a section and turns a slash-separated part description into two
 * display strings, one abbreviated and one with full names. SetPartAbbreviationsAndInstruments is
 * the only writer of PartAbbreviations and PartInstruments: it runs the same steps twice, once
 * substituting instrument abbreviations and once full names, and then notifies both. The index
 * setters re-announce the number strings computed from them, because those have no setters of
 * their own. Section must be assigned before the part texts are built, since both builders read
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Conversion;
using rallezo.Services.Settings;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models;

public class PlayerModel : ReactiveObject, IPlayer
{
    public PlayerModel() { }

    /// <summary>
    /// Fields are written directly, so construction raises no notifications.
    /// </summary>
    public PlayerModel(SectionModel section, int playerWithinOrchestraIndex, int playerWithinSectionIndex) : this()
    {
        _section = section;
        _playerWithinOrchestraIndex = playerWithinOrchestraIndex;
        _playerWithinSectionIndex = playerWithinSectionIndex;
    }

    SectionModel _section;
    public SectionModel Section
    {
        get => _section;
        set => this.RaiseAndSetIfChanged(ref _section, value);
    }

    int _playerWithinOrchestraIndex;
    public int PlayerWithinOrchestraIndex
    {
        get => _playerWithinOrchestraIndex;
        set
        {
            this.RaiseAndSetIfChanged(ref _playerWithinOrchestraIndex, value);
            // The plain, padded and letter forms are computed from the index on every read, so
            // they must be announced here or bound views keep showing stale text.
            this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumber));
            this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberWith0Padding));
            this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberLetters));
            this.RaisePropertyChanged(nameof(PlayerWithinOrchestraNumberLettersWithZContinuing));

        }
    }
    public string PlayerWithinOrchestraNumber
    {
        get => _playerWithinOrchestraIndex.ToString();
    }
    public string PlayerWithinOrchestraNumberWith0Padding
    {
        get => FileNameNumberStyle.OneZeroPadded.ToNumberString(_playerWithinOrchestraIndex);
    }
    public string PlayerWithinOrchestraNumberLetters
    {
        get => FileNameNumberStyle.A.ToNumberString(_playerWithinOrchestraIndex);
    }
    public string PlayerWithinOrchestraNumberLettersWithZContinuing
    {
        get => FileNameNumberStyle.AA.ToNumberString(_playerWithinOrchestraIndex);
    }

    int _playerWithinSectionIndex;
    public int PlayerWithinSectionIndex
    {
        get => _playerWithinSectionIndex;
        set
        {
            this.RaiseAndSetIfChanged(ref _playerWithinSectionIndex, value);
            // The number strings are derived from this index on read and need announcing here for
            // the same reason as the orchestra forms.
            this.RaisePropertyChanged(nameof(PlayerWithinSectionNumber));
            this.RaisePropertyChanged(nameof(PlayerWithinSectionNumberWith0Padding));
            this.RaisePropertyChanged(nameof(PlayerWithinSectionNumberLetters));
            this.RaisePropertyChanged(nameof(PlayerWithinSectionNumberLettersWithZContinuing));
            // This only announces PartInstruments; the text itself stays as it was until
            // SetPartAbbreviationsAndInstruments runs again.
            this.RaisePropertyChanged(nameof(PartInstruments));
        }
    }
    public string PlayerWithinSectionNumber
    {
        get => _playerWithinSectionIndex.ToString();
    }
    public string PlayerWithinSectionNumberWith0Padding
    {
        get => FileNameNumberStyle.OneZeroPadded.ToNumberString(_playerWithinSectionIndex);
    }
    public string PlayerWithinSectionNumberLetters
    {
        get => FileNameNumberStyle.A.ToNumberString(_playerWithinSectionIndex);
    }
    public string PlayerWithinSectionNumberLettersWithZContinuing
    {
        get => FileNameNumberStyle.AA.ToNumberString(_playerWithinSectionIndex);
    }

    /// <summary>
    /// Read-only to callers; only SetPartInstruments writes it, and it stays empty until the first
    /// build.
    /// </summary>
    string _partInstruments = "";
    public string PartInstruments
    {
        get => _partInstruments;
    }


    string _partAbbreviations = "";
    public string PartAbbreviations
    {
        get => _partAbbreviations;
    }

    bool _isOverdub;
    public bool IsOverdub
    {
        get => _isOverdub;
        set => this.RaiseAndSetIfChanged(ref _isOverdub, value);
    }

    /// <summary>
    /// Appended to both part strings when IsOverdub is true.
    /// </summary>
    int _overdubNumber;
    public int OverdubNumber
    {
        get => _overdubNumber;
        set => this.RaiseAndSetIfChanged(ref _overdubNumber, value);
    }

    string _numberingSuffix = string.Empty;
    public string NumberingSuffix
    {
        get => _numberingSuffix;
        set => this.RaiseAndSetIfChanged(ref _numberingSuffix, value);
    }

    /// <summary>
    /// Both strings are built before either notification is raised, so a listener that reacts to
    /// one already sees the other updated. partAbbreviations is the slash-separated description,
    /// doublingText joins the first two pieces, and the separator goes between names and numbers.
    /// </summary>
    public void SetPartAbbreviationsAndInstruments(string partAbbreviations, IEnumerable<InstrumentAbbreviationModel> abbreviations, string doublingText, string instrumentAndNumberSeparator, bool useRomanNumbers, string overdubAbbreviation, CultureInfo culture)
    {
        SetPartAbbreviations(partAbbreviations, abbreviations, doublingText, instrumentAndNumberSeparator, useRomanNumbers, overdubAbbreviation, culture);
        SetPartInstruments(partAbbreviations, abbreviations, doublingText, instrumentAndNumberSeparator, useRomanNumbers, overdubAbbreviation, culture);
        this.RaisePropertyChanged(nameof(PartInstruments));
        this.RaisePropertyChanged(nameof(PartAbbreviations));
    }

    void SetPartAbbreviations(string partAbbreviations, IEnumerable<InstrumentAbbreviationModel> abbreviations, string doublingText, string instrumentAndNumberSeparator, bool useRomanNumbers, string overdubAbbreviation, CultureInfo culture)
    {
        // Looked up once per build; when it is null, numeric pieces and the default label come out
        // empty.
        string? sectionAbbreviation = Section.GetAbbreviation(culture).Name;

        // Blank or whitespace-only input skips parsing and labels the player by section and seat
        // instead.
        if (!string.IsNullOrWhiteSpace(partAbbreviations))
        {
            // Each slash-separated piece is one instrument the player plays, so "2/Picc" gives two
            // pieces.
            string[] parts = partAbbreviations.Split("/");

            for (int i = 0; i < parts.Length; i++)
            {
                // for a numeric part 1 = First Oboe
                if (int.TryParse(parts[i], out int numericPartNumber))
                {
                    // With a multi-player section abbreviated "Fl" and separator " ", the piece
                    // "2" becomes "Fl 2"; int.TryParse accepts surrounding spaces, and Trim keeps
                    // them out of the result.
                    if (Section.NumberOfPlayersInSection > 1 && sectionAbbreviation != null)
                    {
                        string partNumberString = useRomanNumbers ? numericPartNumber.ToRoman() : parts[i].Trim();
                        parts[i] = sectionAbbreviation + instrumentAndNumberSeparator + partNumberString;
                    }
                    else if (Section.NumberOfPlayersInSection == 1 && sectionAbbreviation != null)
                    {
                        // A single-player section needs no number, so the abbreviation stands
                        // alone.
                        parts[i] = sectionAbbreviation;
                    }
                    else
                    {
                        // Reached when the section has no players or no abbreviation.
                        parts[i] = "";
                    }
                }
                else
                {
                    // Ignore case meaning Cor Anglais/Cor anglais etc will be matched
                    parts[i] = parts[i].Trim();
                    // Abbreviations are tried in the given order, so an earlier entry wins when
                    // two could match.
                    foreach (InstrumentAbbreviationModel abbreviation in abbreviations)
                    {
                        // Only match the abbreviation if it isn't preceded or followed by an alpha character. This
                        // stops converting 'Trb' if the abbreviation is a 'Trb' because it will search for Tr.
                        string pattern = @"(?<![a-zA-Z])" + Regex.Escape(abbreviation.Name) + @"(?![a-zA-Z])";
                        // IgnoreCase lets "picc" match an abbreviation stored as "Picc".
                        Match match = Regex.Match(parts[i], pattern, RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            // Replace only the matched part
                            parts[i] = Regex.Replace(parts[i], pattern, abbreviation.Instrument.GetAbbreviation(culture).Name!, RegexOptions.IgnoreCase);
                            // Regex.Replace substitutes every bounded occurrence in the piece, and
                            // stopping here keeps a later abbreviation from matching inside the
                            // text just substituted.
                            break;
                        }
                    }

                    // Whitespace and disallowed punctuation become the separator, then a separator
                    // is inserted between a letter and a following digit: with separator " ",
                    // "Tpt-1" becomes "Tpt 1" and "Cl2" becomes "Cl 2".
                    parts[i] = ReplaceNonAlphaCharactersExceptJoiners(parts[i], instrumentAndNumberSeparator);
                    parts[i] = InsertMissingSeperatorStrings(parts[i], instrumentAndNumberSeparator);

                    // Runs after the separator steps, so digit runs are already split from the
                    // letters before them.
                    if (useRomanNumbers)
                    {
                        parts[i] = ReplaceNumbersWithRomanNumerals(parts[i]);
                    }

                    // The "Solo" prefix is added only to named pieces; numeric pieces in the
                    // soloist section get no prefix.
                    if (Section.Id == Sections.SoloistSectionId)
                    {
                        parts[i] = "Solo" + instrumentAndNumberSeparator + parts[i];
                    }
                }
            }

            // One piece stands alone, two are joined by doublingText, and any further pieces
            // follow after a comma and the separator. With pieces "Fl", "Picc", "A Fl",
            // doublingText " doubling " and separator " ", the result is "Fl doubling Picc, A Fl".
            if (parts.Length == 1)
            {
                _partAbbreviations = parts[0];
            }
            else if (parts.Length == 2)
            {
                _partAbbreviations = parts[0] + doublingText + parts[1];
            }
            else if (parts.Length > 2)
            {
                string overDoublingText = parts[0] + doublingText + parts[1];
                for (int i = 2; i < parts.Length; i++)
                {
                    overDoublingText = overDoublingText + "," + instrumentAndNumberSeparator + parts[i];
                }
                _partAbbreviations = overDoublingText;
            }
            else
            {
                _partAbbreviations = "";
            }
        }
        else
        {
            // Default label: section abbreviation plus the player's within-section number, for
            // example "Hn 3" for the third seat with separator " ".
            if (Section.NumberOfPlayersInSection > 1 && sectionAbbreviation != null)
            {
                string partNumber = useRomanNumbers ? PlayerWithinSectionIndex.ToRoman() : PlayerWithinSectionNumber;
                _partAbbreviations = sectionAbbreviation + instrumentAndNumberSeparator + partNumber;
            }
            else if (Section.NumberOfPlayersInSection == 1 && sectionAbbreviation != null)
            {
                _partAbbreviations = sectionAbbreviation;
            }
            else
            {
                _partAbbreviations = "";
            }
        }

        // The overdub suffix is added after joining, so it follows the whole text: "Fl 2" with
        // overdub abbreviation "OD", number 1 and separator " " becomes "Fl 2 OD 1".
        if (IsOverdub == true)
        {
            string overdubNumber = useRomanNumbers ? OverdubNumber.ToRoman() : OverdubNumber.ToString();
            _partAbbreviations = _partAbbreviations + instrumentAndNumberSeparator + overdubAbbreviation + instrumentAndNumberSeparator + overdubNumber;
        }
    }

    /// <summary>
    /// Mirrors SetPartAbbreviations step for step but uses the section's name and each matched
    /// instrument's full name, so a change to one builder usually needs the same change in the
    /// other.
    /// </summary>
    void SetPartInstruments(string partAbbreviations, IEnumerable<InstrumentAbbreviationModel> abbreviations, string doublingText, string instrumentAndNumberSeparator, bool useRomanNumbers, string overdubAbbreviation, CultureInfo culture)
    {

        // Unlike sectionAbbreviation in the other builder, this is not checked for null before it
        // is used.
        string? instrumentName = Section.GetName(culture).Name;

        if (!string.IsNullOrWhiteSpace(partAbbreviations))
        {
            string[] parts = partAbbreviations.Split("/");

            for (int i = 0; i < parts.Length; i++)
            {
                // for a numeric part 1 = First Oboe
                if (int.TryParse(parts[i], out int numericPartNumber))
                {
                    if (Section.NumberOfPlayersInSection > 1)
                    {
                        string partNumberString = useRomanNumbers ? numericPartNumber.ToRoman() : parts[i].Trim();
                        parts[i] = instrumentName + instrumentAndNumberSeparator + partNumberString;
                    }
                    else if (Section.NumberOfPlayersInSection == 1)
                    {
                        parts[i] = instrumentName;
                    }
                    else
                    {
                        parts[i] = "";
                    }
                }
                else
                {
                    // Ignore case meaning Cor Anglais/Cor anglais etc will be matched
                    parts[i] = parts[i].Trim();
                    foreach (InstrumentAbbreviationModel abbreviation in abbreviations)
                    {
                        // Only match the abbreviation if it isn't preceded or followed by an alpha character. This
                        // stops converting 'Trb' if the abbreviation is a 'Trb' because it will search for Tr.
                        string pattern = @"(?<![a-zA-Z])" + Regex.Escape(abbreviation.Name) + @"(?![a-zA-Z])";
                        Match match = Regex.Match(parts[i], pattern, RegexOptions.IgnoreCase);

                        if (match.Success)
                        {
                            // Substitutes the linked instrument's default full name for the
                            // culture, found through InstrumentModel.GetName with its first-entry
                            // fallback.
                            parts[i] = Regex.Replace(parts[i], pattern, abbreviation.Instrument.GetName(culture).Name!, RegexOptions.IgnoreCase);
                            break;
                        }
                    }

                    parts[i] = ReplaceNonAlphaCharactersExceptJoiners(parts[i], instrumentAndNumberSeparator);
                    parts[i] = InsertMissingSeperatorStrings(parts[i], instrumentAndNumberSeparator);

                    if (useRomanNumbers)
                    {
                        parts[i] = ReplaceNumbersWithRomanNumerals(parts[i]);
                    }

                    if (Section.Id == Sections.SoloistSectionId)
                    {
                        parts[i] = "Solo" + instrumentAndNumberSeparator + parts[i]; 
                    }
                }
            }

            if (parts.Length == 1)
            {
                _partInstruments = parts[0];
            }
            else if (parts.Length == 2)
            {
                _partInstruments = parts[0] + doublingText + parts[1];
            }
            else if (parts.Length > 2)
            {
                string overDoublingText = parts[0] + doublingText + parts[1];
                for (int i = 2; i < parts.Length; i++)
                {
                    overDoublingText = overDoublingText + "," + instrumentAndNumberSeparator + parts[i];
                }
                _partInstruments = overDoublingText;
            }
            else
            {
                _partInstruments = "";
            }
        }
        else
        {
            if (Section.NumberOfPlayersInSection > 1)
            {
                string partNumber = useRomanNumbers ? PlayerWithinSectionIndex.ToRoman() : PlayerWithinSectionNumber;
                _partInstruments = instrumentName + instrumentAndNumberSeparator + partNumber;
            }
            else if (Section.NumberOfPlayersInSection == 1)
            {
                _partInstruments = instrumentName;
            }
            else
            {
                _partInstruments = "";
            }
        }

        // Same suffix rule as the abbreviated text, using the same overdub abbreviation.
        if (IsOverdub == true)
        {
            string overdubNumber = useRomanNumbers ? OverdubNumber.ToRoman() : OverdubNumber.ToString();
            _partInstruments = _partInstruments + instrumentAndNumberSeparator + overdubAbbreviation + instrumentAndNumberSeparator + overdubNumber;
        }
    }

    /// <summary>
    /// Replaces, one for one, each character that is not a letter, combining mark, decimal digit or
    /// listed joiner, and each whitespace character, with replacementString; "Cor  Anglais" with
    /// two spaces and separator "_" gives "Cor__Anglais".
    /// </summary>
    private static string ReplaceNonAlphaCharactersExceptJoiners(string input, string replacementString)
    {
        // Composing first turns a letter followed by a combining accent into a single letter
        // wherever a composed form exists.
        input = input.Normalize(System.Text.NormalizationForm.FormC);

        // Ampersand, slash, plus and both straight and curly apostrophes survive, so names such as
        // "Oboe d'amore" keep their punctuation.
        char[] charactersToAllow = { '&', '/', '+', '\'', '’' };
        string charactersToAllowString = Regex.Escape(new string(charactersToAllow));

        // Allow letters from any language, marks such as accents, numbers and the above search Strings along with any spaces
        string pattern = @"[^\p{L}\p{M}\p{Nd}" + charactersToAllowString + @"]|\s";

        return Regex.Replace(input, pattern, replacementString);
    }

    /// <summary>
    /// Matches the empty position between an ASCII letter and a digit and inserts the separator
    /// there: "Vln2" becomes "Vln 2". Accented letters are outside the class, so no separator is
    /// inserted after them.
    /// </summary>
    private static string InsertMissingSeperatorStrings(string input, string replacementString)
    {
        string pattern = @"(?<=[a-zA-Z])(?=\d)";
        return Regex.Replace(input, pattern, replacementString);
    }

    /// <summary>
    /// Each whole run of decimal digits is passed as a string to Roman.ToRoman, so "Tpt 12"
    /// converts 12 as one number, not digit by digit.
    /// </summary>
    private static string ReplaceNumbersWithRomanNumerals(string input)
    {
        return Regex.Replace(input, @"\d+", match =>
        {
            return Roman.ToRoman(match.Value);
        });
    }

}
