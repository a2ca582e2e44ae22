/*
 * Holds one instrument section as an observable model: its player count, its instrumentation text
 * with the parsed players, and its localized names and abbreviations. Every change to Players,
 * InstrumentDoublings or DoublingStyle goes through SetPlayers, which keeps the text and list in
 * step and recomputes IsDoublingOK. SetPlayerCount resizes the player list in place. It moves
 * dropped players onto a set-aside list and takes them back when the count grows, and
 * _changingCount lets that list survive only its own SetPlayers call. Re-parsing carries over
 * labels the user gave the players at the same positions.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Model;
using ReactiveUI;

namespace rallezo.Services.InstrumentsAndSections.Models;

public class SectionModel : ReactiveObject, ISection
{
    protected Guid _id;
    private bool _isEnabled = true;
    public Guid Id { get => _id; set => this.RaiseAndSetIfChanged(ref _id, value); }
    public Guid EnsembleId { get; set; }

    public bool IsBuiltIn { get; set; }
    /// <summary>
    /// Only Part sections can be disabled, and a Part section can be deleted only if it is not
    /// built in.
    /// </summary>
    public bool CanDelete => Role == SectionRole.None && !IsBuiltIn;
    public bool CanDisable => Role == SectionRole.None;

    public bool IsEnabled { get => _isEnabled; set => this.RaiseAndSetIfChanged(ref _isEnabled, value); }

    protected int _numberOfPlayersInSection = 0;

    public int NumberOfPlayersInSection
    {
        get => _numberOfPlayersInSection;
        set
        {
            this.RaiseAndSetIfChanged(ref _numberOfPlayersInSection, value);
            _isDoublingOK = GetIsDoublingOK(InstrumentDoublings, value);
            this.RaisePropertyChanged(nameof(this.IsDoublingOK));
        }
    }

    private IReadOnlyList<PlayerSpec> _players = [];

    /// <summary>Sets the players directly, rendering them to the <see cref="InstrumentDoublings"/> text.</summary>
    public IReadOnlyList<PlayerSpec> Players
    {
        get => _players;
        // The text is rendered in the current style so it matches the list. Players set this way
        // are stored as given, with no labels carried over, and the set-aside list is cleared
        // unless SetPlayerCount is running.
        set => SetPlayers(value, DoublingStyle.Format(value));
    }

    protected string _instrumentDoublings = "";

    /// <summary>The instrumentation as the user typed it, in <see cref="DoublingStyle"/>'s notation; parses to <see cref="Players"/>.</summary>
    public string InstrumentDoublings
    {
        get => _instrumentDoublings;
        set
        {
            // Without this check, assigning the same text would re-parse it and also clear the
            // set-aside players.
            if (value != _instrumentDoublings)
                SetPlayers(KeepLabels(DoublingStyle.Parse(value)), value);
        }
    }

    private IDoublingStyle _doublingStyle = new DanielsSlashDoublingStyle();

    /// <summary>The notation <see cref="InstrumentDoublings"/> is read and written in. Changing it re-reads the text.</summary>
    public IDoublingStyle DoublingStyle
    {
        get => _doublingStyle;
        set
        {
            // The field is assigned before re-parsing so that KeepLabels, which picks its keep
            // flags from DoublingStyle, sees the new style. The stored text is only re-read, so
            // the same string can yield a different player list. Any assignment, even of the
            // current style, re-parses and clears the set-aside players.
            _doublingStyle = value;
            SetPlayers(KeepLabels(value.Parse(_instrumentDoublings)), _instrumentDoublings);
        }
    }

    /// <summary>
    /// Players shed by SetPlayerCount, in section order. They are restored from the front, so
    /// shrinking and then growing brings back the same players in their original order.
    /// </summary>
    private List<PlayerSpec> _setAside = [];
    /// <summary>
    /// True only while SetPlayerCount applies its result, so that SetPlayers keeps _setAside for
    /// that one call.
    /// </summary>
    private bool _changingCount;

    /// <summary>Sets the section to <paramref name="count"/> players, in place.</summary>
    /// <remarks>
    /// When the instrumentation is known players are shed from the end and splice back as-is, their
    /// entry kept until the section is changed another way (<see cref="_setAside"/>). When it isn't
    /// there is nothing to shed, so only the count changes.
    /// </remarks>
    public void SetPlayerCount(int count)
    {
        // Negative counts are clamped to 0.
        count = Math.Max(0, count);

        if (count == NumberOfPlayersInSection)
        {
            // Already there. Re-rendering would flatten inline numbering and choke on a plan that
            // starts at 0 or whose renumbering out-numbers the players.
        }
        else if (string.IsNullOrWhiteSpace(InstrumentDoublings))
        {
            // No instrumentation entered, so there is nothing to shed; just lower the count.
            NumberOfPlayersInSection = count;
        }
        else
        {
            // The larger of the stored count and the parsed player count is passed, so the list is
            // built against whichever is bigger before it is cut or extended.
            var players = PlayerNumbering.WithUnlisted(Players, Math.Max(NumberOfPlayersInSection, Players.Count)).ToList();

            if (count < players.Count)
            {
                // Shed players go in front of those already set aside. Shrinking 5 players to 3
                // sets aside [4, 5], and shrinking again to 2 gives [3, 4, 5].
                _setAside = [.. players.Skip(count), .. _setAside];
                players = players.Take(count).ToList();
            }
            else
            {
                // Growing takes back only as many as are needed, from the front. Going from 2 to 4
                // with [3, 4, 5] aside restores 3 and 4 and leaves [5]. If too few are set aside,
                // the list stays short here and the full count is passed to WithUnlisted below.
                var restored = _setAside.Take(count - players.Count).ToList();
                _setAside = _setAside.Skip(restored.Count).ToList();
                players.AddRange(restored);
            }

            // Set before assigning Players so that SetPlayers does not clear the set-aside list
            // just built. The finally block resets the flag even if formatting or a change handler
            // throws.
            _changingCount = true;

            try
            {
                // Players is set before the count, so the IsDoublingOK computed in SetPlayers
                // still uses the old count. It is then recomputed when NumberOfPlayersInSection
                // changes.
                Players = PlayerNumbering.WithUnlisted(players, count);
                NumberOfPlayersInSection = count;
            }
            finally
            {
                _changingCount = false;
            }
        }
    }

    /// <summary>
    /// Applies a parsed list of players. Anything applied otherwise starts with an empty set aside,
    /// since it is no longer the same parts.
    /// </summary>
    private void SetPlayers(IReadOnlyList<PlayerSpec> players, string text)
    {
        if (!_changingCount)
            _setAside = [];

        // PropertyChanging is raised only when the list instance changes. PropertyChanged is
        // always raised, so listeners re-read even an identical list.
        if (!ReferenceEquals(players, _players))
            this.RaisePropertyChanging(nameof(this.Players));

        _players = players;
        this.RaisePropertyChanged(nameof(this.Players));

        // The text is stored after Players is raised, so a listener on Players still sees the
        // previous InstrumentDoublings.
        this.RaiseAndSetIfChanged(ref _instrumentDoublings, text);
        _isDoublingOK = GetIsDoublingOK(text, NumberOfPlayersInSection);
        this.RaisePropertyChanged(nameof(this.IsDoublingOK));
    }


    /// <summary>
    /// Carries over the per-instrument labels and sub numbers the user may have written — a player
    /// can be described as "Solo Cello 2 C" — where the instrument reads the same as before.
    /// </summary>
    private static IReadOnlyList<InstrumentRef> KeepInstrumentLabels(IReadOnlyList<InstrumentRef> parsed, IReadOnlyList<InstrumentRef> previous, bool keepDesignations, bool keepSubNumbers)
    {
        // With nothing to keep, the parsed list itself is returned.
        if (!keepDesignations && !keepSubNumbers)
            return parsed;

        // Instruments are paired by position and carry values over only when their text matches
        // ignoring case, and a value already parsed wins. For example, an old "cello" with
        // SubNumber 2 and a parsed "Cello" with SubNumber 0 gives SubNumber 2.
        return parsed.Select((instrument, i) =>
            i >= previous.Count || !string.Equals(instrument.Text, previous[i].Text, StringComparison.OrdinalIgnoreCase)
                ? instrument
                : instrument with
                {
                    Designation = keepDesignations && instrument.Designation == PartDesignation.None ? previous[i].Designation : instrument.Designation,
                    SubNumber = keepSubNumbers && instrument.SubNumber == 0 ? previous[i].SubNumber : instrument.SubNumber
                }).ToArray();
    }

    /// <summary>
    /// Parsed players are paired by position with the current _players, and any beyond the old list
    /// stay as parsed. CombinedWithPrevious is taken from the old player whenever numbering is
    /// kept, while the other numbering fields are taken only if the parsed player has none.
    /// Designations and numbering are not kept at all for the styles named below.
    /// </summary>
    private IReadOnlyList<PlayerSpec> KeepLabels(IReadOnlyList<PlayerSpec> parsed) =>
        KeepLabels(
            parsed,
            _players,
            // Daniels spells designations in his own terms, which must not be persisted as a designation itself.
            keepDesignations: DoublingStyle is not DanielsSlashDoublingStyle { ReadsDesignations: true },
            // A slash shows which player and chair, not how many instruments the player claims.
            keepNumbering: DoublingStyle is not DanielsSlashDoublingStyle);

    /// <summary>
    /// Carries over the per-player designation and numbering the user may have written - a part can
    /// be double-scored as an expanded player, and written as where in the instrument it plays
    /// ("1c") - from the player at the same position before.
    /// </summary>
    internal static IReadOnlyList<PlayerSpec> KeepLabels(IReadOnlyList<PlayerSpec> parsed, IReadOnlyList<PlayerSpec> players, bool keepDesignations, bool keepNumbering) =>
        parsed.Select((player, i) => i >= players.Count ? player : players[i] is var previous ?
            player with
            {
                // A doubling style that writes a player's letter into the doublings takes precedence.
                Designation = !keepDesignations || player.Designation != PartDesignation.None ? player.Designation : previous.Designation,
                // Keep an explicit number typed into the doublings (e.g., "vac. 4").
                DisplayNumber = keepDesignations && player.Designation == PartDesignation.None ? (player.DisplayNumber ?? previous.DisplayNumber) : player.DisplayNumber,
                // Keep the chair and part a player was written with ("1c", "1 in C") where the player is unchanged.
                SubNumber = keepNumbering && !player.HasNumbering ? previous.SubNumber : player.SubNumber,
                NumberWithPrevious = keepNumbering && !player.HasNumbering ? previous.NumberWithPrevious : player.NumberWithPrevious,
                SkipNumbersBefore = keepNumbering && !player.HasNumbering ? previous.SkipNumbersBefore : player.SkipNumbersBefore,
                SkipLettersBefore = keepNumbering && !player.HasNumbering ? previous.SkipLettersBefore : player.SkipLettersBefore,
                CombinedWithPrevious = keepNumbering ? previous.CombinedWithPrevious : player.CombinedWithPrevious,
                CustomName = player.CustomName ?? previous.CustomName,
                // The instrument label half, e.g. "Solo Cello 2" of "1 Solo Cello 2".
                Instruments = KeepInstrumentLabels(player.Instruments, previous.Instruments, keepDesignations, keepNumbering)
            } : player).ToArray();

    protected int _sectionWithinOrchestraIndex = 0;

    public int SectionWithinOrchestraIndex
    {
        get => _sectionWithinOrchestraIndex;
        set
        {
            this.RaiseAndSetIfChanged(ref _sectionWithinOrchestraIndex, value);
            this.RaisePropertyChanged(nameof(this.SectionWithinOrchestraNumber));
            this.RaisePropertyChanged(nameof(this.SectionWithinOrchestraNumberWith0Padding));
            this.RaisePropertyChanged(nameof(this.SectionWithinOrchestraNumberLetters));
            this.RaisePropertyChanged(nameof(this.SectionWithinOrchestraNumberLettersWithZContinuing));
        }
    }
    /// <summary>
    /// The four string forms render the same index, differing only in style.
    /// </summary>
    public string SectionWithinOrchestraNumber => _sectionWithinOrchestraIndex.ToString();
    public string SectionWithinOrchestraNumberWith0Padding => FileNameNumberStyle.NumberWithZeroPadding.ToNumberString(_sectionWithinOrchestraIndex);
    public string SectionWithinOrchestraNumberLetters => FileNameNumberStyle.Letters.ToNumberString(_sectionWithinOrchestraIndex);
    public string SectionWithinOrchestraNumberLettersWithZContinuing => FileNameNumberStyle.LettersWithZContinuing.ToNumberString(_sectionWithinOrchestraIndex);
    protected FamilyModel _family;

    public FamilyModel Family { get => _family; set => this.RaiseAndSetIfChanged(ref _family, value); }
    protected int _sectionDisplayIndex = 0;
    public int SectionDisplayIndex { get => _sectionDisplayIndex; set => this.RaiseAndSetIfChanged(ref _sectionDisplayIndex, value); }

    /// <summary>
    /// Starts true, which matches the result for the empty starting text.
    /// </summary>
    protected bool _isDoublingOK = true;

    public bool IsDoublingOK
    {
        get => _isDoublingOK;
        // A value set directly is overwritten the next time the count, text or style changes.
        set => this.RaiseAndSetIfChanged(ref _isDoublingOK, value);
    }

    private bool _includeOverdubParts = false;

    private bool GetIsDoublingOK(string? instrumentDoublings, int numberOfPlayersInSection)
    {
        // Empty text is valid whatever the count, so a section with no instrumentation entered is
        // never flagged.
        if (instrumentDoublings == null || instrumentDoublings == "")
        { return true; }
        else
        {
            //the number of players should equal the numbers of doublings

            var countOfPlayers = DoublingStyle.CountPlayers(instrumentDoublings);

            var problem = DoublingStyle.GetProblem(instrumentDoublings);

            // Both conditions must hold. Text counting 3 players against a count of 2 is flagged
            // even if it parses cleanly. The count comes from the text, not from Players.Count.
            return countOfPlayers == numberOfPlayersInSection && problem == null;
        }
    }


    protected SectionRole _role = SectionRole.None;
    /// <summary>
    /// CanDelete and CanDisable are read from Role on demand and raise no notification of their own
    /// when Role changes.
    /// </summary>
    public SectionRole Role { get => _role; set => this.RaiseAndSetIfChanged(ref _role, value); }
    public SectionNameModel GetName(CultureInfo culture)
    {
        // Matches on the two-letter language code, so "de-AT" and "de-DE" share names. Without a
        // default in that language it takes the first name of any culture, and First throws when
        // Names is empty.
        return Names.FirstOrDefault(n => n.Culture == culture.TwoLetterISOLanguageName && n.IsDefault) ?? Names.First();
    }
    public SectionNameModel GetPluralName(CultureInfo culture)
    {
        // A plural in the language need not be marked default. Without one it falls back to the
        // singular lookup above.
        return Names.FirstOrDefault(n => n.Culture == culture.TwoLetterISOLanguageName && n.IsPlural) ?? GetName(culture);
    }
    private ObservableCollection<SectionNameModel> _names = [];
    public ObservableCollection<SectionNameModel> Names { get => _names; set => this.RaiseAndSetIfChanged(ref _names, value); }
    public SectionAbbreviationModel GetAbbreviation(CultureInfo culture)
    {
        // Uses the same rule as GetName, and throws when Abbreviations is empty.
        return Abbreviations.FirstOrDefault(a => a.Culture == culture.TwoLetterISOLanguageName && a.IsDefault) ?? Abbreviations.First();
    }

    private ObservableCollection<SectionAbbreviationModel> _abbreviations = [];
    public ObservableCollection<SectionAbbreviationModel> Abbreviations { get => _abbreviations; set => this.RaiseAndSetIfChanged(ref _abbreviations, value); }

    /// <summary>
    /// A player with a designation of its own keeps it, with its display number. Otherwise the
    /// player's position in the section numbers the part.
    /// </summary>
    public (PartDesignation Designation, int Number) ResolvePart(PlayerSpec player, int number) =>
        player.Designation != PartDesignation.None ? (player.Designation, player.DisplayNumber ?? 0) : (PartDesignation.None, number);

    public bool IncludeOverdubParts { get => _includeOverdubParts; set => this.RaiseAndSetIfChanged(ref _includeOverdubParts, value); }
}
