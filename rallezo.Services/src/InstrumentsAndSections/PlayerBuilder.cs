/*
 * Turns each section's part specs into numbered players, one pass per section, carrying an
 * orchestra-wide counter from one section to the next so the numbers run on. BuildSection walks
 * the specs in order and remembers the last new player. A part combined with the previous one is
 * folded into that player instead of creating a new one. A part numbered with the previous one
 * shares its numbers and takes the next sub-number, and overdubs share the previous section
 * number. After the walk, every player who covers parts gets a joint part text, while
 * PrintablePartOf and InstrumentIdOf work out which instruments and section part each part prints
 * as.
 */
using System.Globalization;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Printing;

namespace rallezo.Services.InstrumentsAndSections;

public sealed class PlayerBuilder : IPlayerBuilder
{
    /// <summary>Builds the players of all the given sections and numbers them per orchestra.</summary>
    public IReadOnlyList<PlayerModel> Build(IEnumerable<SectionModel> sections,
        PlayerBuildSettings settings, int orchestraStartNumber, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(culture);
        // Abbreviations are checked up front because every part's printable form and part text
        // look instruments up in them.
        ArgumentNullException.ThrowIfNull(settings.Abbreviations);

        var players = new List<PlayerModel>();
        var orchestraPart = orchestraStartNumber;
        foreach (SectionModel section in sections)
        {
            (IReadOnlyList<PlayerModel> sectionPlayers, int nextOrchestraPart) =
                BuildSection(section, settings, culture, orchestraPart);

            // A player who covers several parts is listed once per part - once is enough.
            players.AddRange(sectionPlayers.OfType<PlayerModel>().Distinct());
            // The next section starts from the number this one left free; e.g. start 1 with a
            // section of three plain players gives the next section 4.
            orchestraPart = nextOrchestraPart;
        }
        return players.AsReadOnly();
    }

    /// <summary>Builds the players of all the given sections, each kept with its own section and
    /// numbered as in the whole orchestra.</summary>
    public static IReadOnlyList<(SectionModel Section, IReadOnlyList<PlayerModel> Players)>
        BuildBySection(IEnumerable<SectionModel> sections, PlayerBuildSettings settings,
            int orchestraStartNumber, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(culture);

        var result = new List<(SectionModel, IReadOnlyList<PlayerModel>)>();
        var orchestraPart = orchestraStartNumber;
        foreach (SectionModel section in sections)
        {
            (IReadOnlyList<PlayerModel> sectionPlayers, int nextOrchestraPart) =
                BuildSection(section, settings, culture, orchestraPart);
            // The list is kept as BuildSection returns it, so a player covering several parts
            // appears once for each of them here.
            result.Add((section, sectionPlayers));
            orchestraPart = nextOrchestraPart;
        }
        return result;
    }

    /// <summary>Builds one section alone, its orchestra numbers starting from 1.</summary>
    public static IReadOnlyList<PlayerModel> PreviewSection(SectionModel section,
        PlayerBuildSettings settings, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(section);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(culture);

        // Only the players are returned, because there are no following sections to use the next
        // orchestra number.
        return BuildSection(section, settings, culture, 1).Players;
    }

    /// <summary>Builds the players of one section, the orchestra numbers starting from
    /// <paramref name="firstOrchestraNumber"/>. Returns the next orchestra number too.</summary>
    private static (IReadOnlyList<PlayerModel> Players, int NextOrchestraNumber) BuildSection(
        SectionModel section, PlayerBuildSettings settings, CultureInfo culture,
        int firstOrchestraNumber)
    {
        // The loop reads parts[i] for every i below NumberOfPlayersInSection, so this list must
        // hold at least that many specs.
        IReadOnlyList<PlayerSpec> parts = PlayerNumbering.WithUnlisted(section.Players, section.NumberOfPlayersInSection);

        var players = new List<PlayerModel>();
        int orchestraPartCounter = firstOrchestraNumber;
        SubNumberFormat subNumbers = settings.SubNumbers ?? SubNumberFormat.Default;
        CombinedPartFormat combinedParts = settings.CombinedParts ?? CombinedPartFormat.Default;
        // The section's own sub-numbers, in its printouts too.
        SubNumberFormat sectionSubNumbers =
            (settings.NameSubNumbers ?? NameSubNumberFormats.Letters).For(section.Id);
        PlayerModel? lastPlayer = null;
        // Folded-in parts and the position each had are kept until the end, so the joint texts are
        // built once per player.
        var coveredParts = new Dictionary<PlayerModel, List<(PlayerSpec Part, int Position)>>();

        // positionWithinSection counts section slots, and overdubs take none; numberWithinSection
        // is the next section number to hand out.
        int positionWithinSection = 0, numberWithinSection = 1;
        for (int i = 0; i < section.NumberOfPlayersInSection; i++)
        {
            positionWithinSection++;
            PlayerSpec spec = parts[i];
            if (spec.IsOverdub)
                // The overdub is played by the same player as the default - so he has the same
                // number within the section.
                positionWithinSection--;
            // An overdub in the first slot would get position 0, so it is raised to 1. E.g. specs
            // A, A-overdub, B give positions 1, 1, 2.
            int position = Math.Max(1, positionWithinSection);

            // A combined part makes no player of its own; with no previous player, as for the
            // first spec, it falls through and becomes one.
            if (spec.CombinedWithPrevious && lastPlayer != null)
            {
                // The player keeps the numbering of all his parts.
                if (combinedParts.SkipNumbers && (!spec.IsOverdub || !subNumbers.Overdubs))
                {
                    orchestraPartCounter++;
                    lastPlayer.NumbersSkippedAfter++;

                    if (!spec.IsOverdub)
                        numberWithinSection++;
                }
                lastPlayer.CombinedCount++;

                if (!coveredParts.TryGetValue(lastPlayer, out List<(PlayerSpec Part, int Position)>? covered))
                    coveredParts[lastPlayer] = covered = [];
                covered.Add((spec, position));

                // He plays and is printed in another instrument too.
                lastPlayer.PrintableParts =
                    [..lastPlayer.PrintableParts, PrintablePartOf(spec, position, section, settings.Abbreviations)];
                // The same player is added again for each covered part; Build drops the repeats
                // and BuildBySection keeps them.
                players.Add(lastPlayer);
                continue;
            }

            // Negative skip counts are treated as 0.
            int skips = Math.Max(0, spec.SkipNumbersBefore);

            // A part numbered with the previous one shares its numbers and counts on from its
            // sub-number.
            bool numberWithPrevious = lastPlayer != null &&
                (spec.NumberWithPrevious || (spec.IsOverdub && subNumbers.Overdubs));
            int orchestraNumber, sectionNumber, subNumber;
            // The orchestra counter is not advanced, because the part lives on the previous
            // player's numbers. E.g. previous sub-number 1 with SkipLettersBefore 1 gives 3.
            if (numberWithPrevious)
            {
                orchestraNumber = lastPlayer!.PlayerWithinOrchestraIndex;
                sectionNumber = lastPlayer.PlayerWithinSectionNumberIndex;
                subNumber = lastPlayer.SubNumberValue + 1 +
                    (spec.NumberWithPrevious ? Math.Max(0, spec.SkipLettersBefore) : 0);
            }
            else
            {
                // Skipped numbers are jumped before the player takes his number: counter 3 with
                // two skips gives number 5 and leaves 6.
                orchestraPartCounter += skips;
                orchestraNumber = orchestraPartCounter++;

                // An overdub takes the previous player's section number and does not advance
                // numberWithinSection; with no previous player it takes the last number handed
                // out, at least 1.
                if (spec.IsOverdub)
                    sectionNumber = lastPlayer?.PlayerWithinSectionNumberIndex
                        ?? Math.Max(1, numberWithinSection - 1);
                else
                {
                    numberWithinSection += skips;
                    sectionNumber = numberWithinSection++;
                }
                // Only whether the spec has a sub-number matters here: a fresh run of sub-numbers
                // starts at 1, or later by SkipLettersBefore.
                subNumber = spec.SubNumber > 0 ? 1 + Math.Max(0, spec.SkipLettersBefore) : 0;
            }
            var currentPlayer = new PlayerModel(section, orchestraNumber, position)
            {
                NumberedWithPrevious = numberWithPrevious,
                NumbersSkippedBefore = numberWithPrevious ? 0 : skips,
                PlayerWithinSectionNumberIndex = sectionNumber
            };

            OverdubMarker? overdub = spec.Overdub;
            if (overdub != null)
            {
                currentPlayer.IsOverdub = true;
                currentPlayer.OverdubNumber = overdub.Number;
            }

            // The sub-number and its text.
            if (subNumber > 0)
            {
                currentPlayer.SubNumber = subNumber;
                // SubNumberValue is what a following part numbered with this one counts on from.
                currentPlayer.SubNumberValue = subNumber;
                currentPlayer.SubNumberText = subNumbers.Format(subNumber);
            }

            // The sub-number goes into the part name only when the format asks for it and the part
            // is not an overdub; 0 means none.
            SetPartText(currentPlayer, spec, settings, culture, sectionSubNumbers,
                subNumbers.InPartName && subNumber > 0 && !spec.IsOverdub ? subNumber : 0);
            currentPlayer.PrintableParts = [PrintablePartOf(spec, position, section,
                settings.Abbreviations)];
            players.Add(currentPlayer);
            // Only new players become lastPlayer, so several combined parts in a row all fold into
            // the same player.
            lastPlayer = currentPlayer;
        }

        // A player who plays along in other parts too writes all his parts: the instrument of the
        // player's own part is followed by a comma and by the instrument of every part he covers.
        foreach ((PlayerModel part, List<(PlayerSpec Spec, int Position)> partsCovered) in coveredParts)
            SetCombinedPartText(part, partsCovered, section, settings, combinedParts, culture);

        // The counter is now the first free orchestra number after this section.
        return (players, orchestraPartCounter);
    }

    /// <summary>The printable part of a part: its instruments and the number and designation of
    /// its section part, if it has one.</summary>
    private static PrintablePart PrintablePartOf(PlayerSpec spec, int position,
        SectionModel section, IReadOnlyList<InstrumentAbbreviationModel> abbreviations)
    {
        // A part with no instruments prints as the section's default instrument (Guid.Empty),
        // numbered by its slot; a number of 0 or less prints as none.
        if (spec.Instruments.Count == 0)
        {
            (PartDesignation designation, int number) = section.ResolvePart(spec, position);
            return new PrintablePart(number > 0 ? number : null, designation, [Guid.Empty]);
        }
        Guid[] instruments = spec.Instruments
            .Select(i => InstrumentIdOf(i, section, abbreviations)).ToArray();
        int sectionPart = spec.SectionPartIndex;
        // With no section part index the printout has no number, and the first instrument's
        // designation is used unless it is Auto.
        if (sectionPart < 0)
            return new PrintablePart(null,
                spec.Instruments[0].Designation != PartDesignation.Auto
                    ? spec.Instruments[0].Designation : spec.Designation, instruments);

        (PartDesignation sectionDesignation, int sectionNumber) =
            section.ResolvePart(spec, spec.Instruments[sectionPart].PartNumber ?? position);
        return new PrintablePart(sectionNumber > 0 ? sectionNumber : null, sectionDesignation,
            instruments, sectionPart);
    }

    /// <summary>Which instrument a part is played with - or <see cref="Guid.Empty"/> for the
    /// section's default one.</summary>
    private static Guid InstrumentIdOf(InstrumentRef instrument, SectionModel section,
        IReadOnlyList<InstrumentAbbreviationModel> abbreviations)
    {
        if (instrument.IsSectionDefault)
            return Guid.Empty;
        if (instrument.InstrumentId is Guid id)
            return id;
        // The lookup uses the instrument's text without its number, trimmed.
        string name = instrument.WithNumber(null).Text.Trim();
        // A name that matches nothing also yields Guid.Empty, the same value as the section
        // default.
        return InstrumentPreference.Find(abbreviations, name, section)?.Instrument.Id ?? Guid.Empty;
    }

    /// <summary>Sets the player's part text to his own part and the comma separated parts he covers
    /// too - the player's instrument comes first.</summary>
    private static void SetCombinedPartText(PlayerModel part,
        IReadOnlyList<(PlayerSpec Spec, int Position)> coveredParts, SectionModel section,
        PlayerBuildSettings settings, CombinedPartFormat format, CultureInfo culture)
    {
        // This runs after the main loop, so the player's own texts are already set and lead both
        // lists.
        var instruments = new List<string> { part.PartInstruments };
        var abbreviations = new List<string> { part.PartAbbreviations };
        foreach ((PlayerSpec spec, int position) in coveredParts)
        {
            // Each covered part goes through a throwaway player with the same orchestra number and
            // the part's own position, so its texts come out as they would for a player of its
            // own.
            var model = new PlayerModel(section, part.PlayerWithinOrchestraIndex, position)
            {
                IsOverdub = spec.IsOverdub,
                OverdubNumber = spec.Overdub?.Number ?? 0
            };
            // A main sub-number of 0 keeps sub-numbers out of covered parts' names.
            SetPartText(model, spec, settings, culture,
                (settings.NameSubNumbers ?? NameSubNumberFormats.Letters).For(section.Id), 0);
            instruments.Add(model.PartInstruments);
            abbreviations.Add(model.PartAbbreviations);
        }

        string separator = settings.InstrumentAndNumberSeparator;
        string sectionAbbreviation = section.GetAbbreviation(culture).Name;
        // Names get the section's singular and plural; abbreviations have a single form, which is
        // passed for both.
        part.SetCombinedPartText(
            format.Name(instruments, section.GetName(culture).Name, section.GetPluralName(culture).Name, separator),
            format.Name(abbreviations, sectionAbbreviation, sectionAbbreviation, separator));
    }

    /// <summary>Sets the instrument and abbreviation texts of one part - the player's own part or
    /// one he covers. <paramref name="nameSubNumbers"/> is the section's own format of its
    /// sub-numbers.</summary>
    private static void SetPartText(PlayerModel player, PlayerSpec part,
        PlayerBuildSettings settings, CultureInfo culture, SubNumberFormat nameSubNumbers,
        int mainNameSubNumber)
    {
        // Own and covered parts both go through this one call, so they are formatted alike.
        player.SetPartAbbreviationsAndInstruments(part, settings.Abbreviations,
            settings.DoublingText, settings.InstrumentAndNumberSeparator,
            settings.UseRomanPartNumbers, settings.OverdubAbbreviation, culture,
            settings.DesignationPatterns, nameSubNumbers, mainNameSubNumber);
    }
}
