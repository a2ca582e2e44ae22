/*
 * Each public operation copies the section's positioned players into a mutable list, changes one
 * or a few PlayerSpec records with `with`, and stores the list back into section.Players. Before
 * storing, most edits pass the list through Recount, Renumber or both: Recount sets each player's
 * part number, and Renumber makes grouping flags and letters agree across the list. Edits that
 * move numbers take a PartSequence snapshot before changing anything. Recount later uses that
 * snapshot to tell players that count on from the part before them from those pinned at a number.
 * Some operations are several public calls in a row, and each call starts again from the section's
 * stored players.
 */
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.InstrumentsAndSections;

/// <summary>
/// Edits to a section's list of players (their numbers, subnumbers and instruments) that
/// keep the whole list — bracketed repeats, overdubs and all — consistent, then store the
/// list back into the section. The settings dialog works on a materialised copy of the
/// section's players, so every change goes through here. The section's
/// <see cref="SectionModel.NumberOfPlayersInSection"/> is its number of parts, so it
/// follows along.
/// </summary>
public static class SectionPlayerEditing
{
    /// Every positioned player of the section, in order.
    public static IReadOnlyList<PlayerSpec> Materialise(SectionModel section) =>
        PlayerNumbering.WithUnlisted(section.Players, section.NumberOfPlayersInSection);

    /// Changes the number of players in the section.
    public static void SetPlayerCount(SectionModel section, int count) =>
        section.SetPlayerCount(count);

    /// Sets a player as an Audio Reference or a Score in place of the instruments it lists —
    /// or, with Designation.None, part of the section again, labelled with where it plays.
    public static void SetLabel(
        SectionModel section,
        int index,
        PartDesignation designation,
        int? displayNumber)
    {
        // Materialise returns a read-only list, so it is copied. Nothing reaches the section until
        // section.Players is assigned at the end.
        var players = Materialise(section).ToList();
        // The snapshot is taken before the label changes, so it records which players counted on
        // from the part before them as the list stood before this edit.
        var sequence = Sequence(players);
        // True when the player had no designation before. It is compared below with the new
        // designation to tell whether the player is moving into or out of the labelled set.
        var wasUnused = players[index].Designation == PartDesignation.None;
        // The record is replaced, not mutated. The old PlayerSpec is still in `sequence`'s view of
        // the list only through the numbers already read from it.
        players[index] = players[index] with
            { Designation = designation, DisplayNumber = displayNumber };

        // An unused part no longer plays at its number, so the numbers after it close in —
        // and giving an unused part a label brings its number back into the count.
        if (designation == PartDesignation.None && displayNumber is { } part
            && players[index].SectionPartIndex >= 0)
        {
            // Clearing a label while giving a number pins the player's own part there, at least 1.
            // For example, a displayNumber of 0 or -3 becomes part 1, shown as 1.
            players[index] = WithPart(players[index], Math.Max(1, part))
                with { DisplayNumber = Math.Max(1, part) };
            // Recount keeps the number of a player that does not count on and leaves its
            // DisplayNumber alone. The players after it then count on from the pinned part.
            sequence.CountsOn[index] = false;
            // Recount runs on the edited list with the old snapshot, so only players that counted
            // on before move.
            Recount(players, sequence);
        }
        else if (wasUnused != (designation == PartDesignation.None))
        {
            // A player entering or leaving the labelled set counts on again. Recount gives it one
            // more than the part before it and clears its DisplayNumber.
            sequence.CountsOn[index] = true;
            // Recount runs before storing, so the players after it close up or spread out with it.
            Recount(players, sequence);
        }
        // Only Players is written. A label does not change how many players there are, so
        // NumberOfPlayersInSection stays as it was.
        section.Players = players;
    }

    /// Adds a new player at the end of the list, with the default single instrument.
    public static void AddPlayer(SectionModel section)
    {
        // A copy, so the section is untouched until Apply.
        var players = Materialise(section).ToList();
        // The new player is a section default at one more than the number the whole list reaches.
        // For example, a list whose parts run to 3 gets a player at part 4.
        players.Add(SectionInstrumentAt(NumberAfter(players, players.Count)));
        // Apply also updates NumberOfPlayersInSection, since the list grew by one.
        Apply(section, players);
    }

    /// Whether the section has a Score.
    public static bool HasScore(SectionModel section) =>
        Materialise(section).Any(p => p.Designation == PartDesignation.Score);

    /// Adds a Score to the section — first, so it reads before the parts.
    public static void AddScore(SectionModel section)
    {
        // Each call re-materialises the section. SetLabel therefore sees the player InsertPlayer
        // has just stored at index 0.
        InsertPlayer(section, 0);
        // The order matters: labelling index 0 before the insert would turn the existing first
        // player into the Score.
        SetLabel(section, 0, PartDesignation.Score, null);
    }

    /// Inserts a new player at a position (0 … count), with the default single instrument.
    public static void InsertPlayer(SectionModel section, int index)
    {
        // A copy of the stored players. Apply writes it back at the end.
        var players = Materialise(section).ToList();
        // An index past the end appends, and a negative one inserts first. For example, index 7 on
        // a list of 4 becomes 4.
        index = Math.Clamp(index, 0, players.Count);

        // A new player takes in whatever it lands inside and moves on to number itself;
        // a combined one goes back to taking its own number, next to what it follows.
        var sequence = Sequence(players);
        // If the player being pushed along was combined into the group before it, the new player
        // takes its place in that group. The displaced player keeps its own flag, so it now
        // combines with the new player.
        var combined = index < players.Count && players[index].CombinedWithPrevious;
        // Otherwise, a bracketed player being pushed along hands its bracket to the new player. A
        // combined player never carries NumberWithPrevious, so the two flags are never both set
        // here.
        var numberWithPrevious = !combined
            && index < players.Count
            && players[index].NumberWithPrevious;
        // The new section default starts at the part that would follow the players before it.
        // Recount below moves it if the snapshot says otherwise.
        players.Insert(index, SectionInstrumentAt(NumberAfter(players, index))
            with { NumberWithPrevious = numberWithPrevious, CombinedWithPrevious = combined });
        // The snapshot gets a counting-on, unnumbered entry at the same index, so its lists stay
        // aligned with `players`.
        sequence.Insert(index);
        // Every player that counted on before now counts on from the new one, so the numbers after
        // it move up by one.
        Recount(players, sequence);
        // Renumber settles brackets and letters after the shift. Apply then stores the list and
        // its new length.
        Apply(section, Renumber(players));
    }

    /// Removes the player at an index. The player after it takes in whatever the removed
    /// one was taking in, so the rest of the section keeps the numbers it has.
    public static void RemovePlayer(SectionModel section, int index)
    {
        // A copy of the stored players, edited and written back by Apply.
        var players = Materialise(section).ToList();
        // Taken before anything moves, so it reflects the numbering the user saw.
        var sequence = Sequence(players);
        // There is no following player when the last one is removed.
        var following = index + 1 < players.Count ? players[index + 1] : null;
        // First case: the removed player heads a group and the next player is combined into it.
        // The next player becomes the head, taking over the removed player's bracket, subnumber
        // and skips. Only that next player is changed; any later combined players now combine with
        // it.
        if (!players[index].CombinedWithPrevious && following is { CombinedWithPrevious: true })
        {
            // It leaves the group, its Overdubs following it out.
            var removed = players[index];
            // CombinedWithPrevious is cleared, so this player takes the removed one's place as a
            // part of its own.
            players[index + 1] = following with
            {
                CombinedWithPrevious = false,
                NumberWithPrevious = removed.NumberWithPrevious,
                SubNumber = removed.SubNumber,
                SkipNumbersBefore = removed.SkipNumbersBefore,
                SkipLettersBefore = removed.SkipLettersBefore
            };
        }
        else if (!players[index].CombinedWithPrevious
            && NextPart(players, index) is { } next
            && players[next].NumberWithPrevious
            && !players[index].NumberWithPrevious)
        {
            // Second case: the removed player started a bracket and the next part (past any
            // combined followers) numbers with it. That next part becomes the start and inherits
            // the subnumber and skips.
            var removed = players[index];
            // Its NumberWithPrevious is cleared so it does not join the bracket before the removed
            // player.
            players[next] = players[next] with
            {
                NumberWithPrevious = false,
                SubNumber = removed.SubNumber,
                SkipNumbersBefore = removed.SkipNumbersBefore,
                SkipLettersBefore = removed.SkipLettersBefore
            };
        }

        // The player and its snapshot entry are removed together, so the two stay aligned index
        // for index.
        players.RemoveAt(index);
        sequence.RemoveAt(index);
        // Players that counted on close up behind the gap. For example, parts 1, 2, 3 with the
        // second removed become 1, 2.
        Recount(players, sequence);
        // Apply also lowers NumberOfPlayersInSection to the new length.
        Apply(section, Renumber(players));
    }

    /// Makes a player an Overdub of the one before it — or, with `number: null`, an
    /// ordinary player again. Whatever the overdub named, and whether it is the fifth
    /// time round the part or the second, is the program's business: its display
    /// number is always the part it plays and its label is the number after the part's
    /// Overdub Abbreviation.
    public static void SetOverdub(SectionModel section, int index, int? number, string overdubAbbreviation)
    {
        // A copy of the stored players. section.Players is set once at the end.
        var players = Materialise(section).ToList();
        // The snapshot is taken before the overdub flag changes, so Recount still knows how each
        // player was counted.
        var sequence = Sequence(players);
        // The main player is the last non-Overdub before this index. It is null when there is
        // none, such as for the first player.
        var main = MainBefore(players, index);
        var player = players[index];
        // A number makes the player an Overdub, and a null number takes the flag off.
        if (number is { } times)
        {
            // The label is the abbreviation followed by the number. For example, an abbreviation
            // of "Ov" and 2 gives "Ov2".
            player = player with { Overdub = new OverdubMarker(times, $"{overdubAbbreviation}{times}") };

            // Made an Overdub, what it is part of is named by the main's own Audio or
            // Score reference — written over whatever it played at.
            if (main is not null && !player.IsLabelled && main.Designation != PartDesignation.None)
            {
                // Only an unlabelled Overdub of a labelled main takes the main's designation and
                // display number. An Overdub with its own label keeps it.
                player = player with { Designation = main.Designation, DisplayNumber = main.DisplayNumber };
            }
        }
        else if (player.IsOverdub)
        {
            // A player labelled as what it is part of, taken off a main player whose own
            // label names that part too, reads as the main again rather than an Overdub
            // set on nothing.
            var labelsTheMain = main is not null
                && player.Designation == main.Designation
                && player.DisplayNumber == main.DisplayNumber;
            // The designation is cleared only when it matched the main exactly. Any other label
            // stays on the player as an ordinary labelled part.
            player = player with
            {
                Overdub = null,
                Designation = labelsTheMain ? PartDesignation.None : player.Designation,
                DisplayNumber = labelsTheMain ? null : player.DisplayNumber
            };

            // An Overdub played at its part's own number; off the main it goes back to an
            // ordinary part, taking the number its own instruments give it and its place
            // in the count.
            sequence.CountsOn[index] = true;
        }
        // The edited player goes back into the list before Recount reads it.
        players[index] = player;
        // When the player was made an Overdub, its snapshot entry is unchanged. Recount's Overdub
        // branch then decides whether it follows the main's new number.
        Recount(players, sequence);

        // An Overdub plays at its part's own number — whatever number it had.
        if (players[index].IsOverdub && players[index].Designation == PartDesignation.None
            && players[index].SectionPartIndex >= 0
            && MainBefore(players, index) is { } mainNow
            && PlayerNumbering.PlainPartOf(mainNow) is { } at)
        {
            // The main is looked up again after Recount, because its plain part may have moved.
            // For example, a main now at part 4 gives its unlabelled Overdub part 4.
            players[index] = WithPart(players[index], at);
        }
        // Renumber settles brackets and letters. The count of players is unchanged.
        section.Players = Renumber(players);
    }

    /// Whether a player has one to be pulled back into the group it is Overdubbing —
    /// i.e. it is not the first in the list.
    public static bool CanCombineWithPrevious(SectionModel section, int index) =>
        index > 0 && index < Materialise(section).Count;

    /// Pulls a player back into the group it is Overdubbing, or — with false — lets it go
    /// again as a player of its own. A combined player never numbers on the one it follows:
    /// it is one group, and every main after it still counts.
    public static void SetCombinedWithPrevious(SectionModel section, int index, bool combined)
    {
        // Only joining is checked. Letting a player go as a part of its own is accepted at any
        // index.
        if (combined && !CanCombineWithPrevious(section, index))
        {
            // Nothing is stored, so the section is unchanged.
            return;
        }
        // A fresh copy, since the check above re-materialised on its own.
        var players = Materialise(section).ToList();
        // A combined player carries no bracket, letter or skip, and one let go starts without them
        // too. Both directions reset these fields.
        players[index] = players[index] with
        {
            CombinedWithPrevious = combined,
            NumberWithPrevious = false,
            SubNumber = 0,
            SkipNumbersBefore = 0,
            SkipLettersBefore = 0
        };
        // Renumber also clears CombinedWithPrevious on the first player and re-letters the groups
        // around the change.
        section.Players = Renumber(players);
    }

    /// Whether a player can take its own number next to the one before it — anything but
    /// the first player, where that is not something two parts of the same piece can do.
    public static bool CanNumberWithPrevious(SectionModel section, int index)
    {
        // The stored players, read only.
        var players = Materialise(section);
        // PreviousPart returns null for the first group, so neither the first part nor any player
        // combined into it can number with a previous one. Combined players are excluded directly.
        return index < players.Count
            && !players[index].CombinedWithPrevious
            && PreviousPart(players, index) is { } previous
            && previous >= 0;
    }

    /// Makes a part play by its own number like the part it follows, or — with false —
    /// take its own number again. A group spends one number between all of its parts, so
    /// a repeat of the same player isn't another one.
    public static void SetNumberWithPrevious(SectionModel section, int index, bool numberWithPrevious)
    {
        // Only joining is checked. Taking a part out of its bracket is always accepted.
        if (numberWithPrevious && !CanNumberWithPrevious(section, index))
        {
            // The section is left unchanged.
            return;
        }
        // A copy, edited and stored after Renumber.
        var players = Materialise(section).ToList();
        // A bracketed part shares the number before it, so any skipped numbers or letters before
        // it no longer apply. Leaving a bracket also starts with none.
        players[index] = players[index] with
        {
            NumberWithPrevious = numberWithPrevious,
            SkipNumbersBefore = 0,
            SkipLettersBefore = 0
        };
        // When the previous part is not itself bracketed, it becomes the start of a new group and
        // is given the first letter.
        if (numberWithPrevious && PreviousPart(players, index) is { } previous
            && !players[previous].NumberWithPrevious)
        {
            // For example, with parts A and B, bracketing B gives A SubNumber 1. Renumber then
            // counts A at 1 and B at 2.
            players[previous] = players[previous] with { SubNumber = 1 };
        }
        // Leaving a bracket needs no step of its own. Renumber gives a lone part SubNumber 0 and
        // passes the letters on to whatever is still bracketed.
        section.Players = Renumber(players);
    }

    /// Whether a player starts a group: it takes its own number and the part after it
    /// numbers with it.
    public static bool IsGroupStart(SectionModel section, int index) =>
        IsGroupStart(Materialise(section), index);

    /// Whether a player has a letter of its own to step.
    public static bool HasLetter(SectionModel section, int index)
    {
        // The stored players, read only.
        var players = Materialise(section);
        // Letters belong to bracketed parts and to group starts. A lone part has no letter, and
        // neither does a combined player.
        return index < players.Count
            && !players[index].CombinedWithPrevious
            && (players[index].NumberWithPrevious || IsGroupStart(players, index));
    }

    /// Steps a player's letter forwards one, to the next letter past any that were jumped
    /// over. A group's first player starts its subnumber count here, so its own part and
    /// every following part say so together.
    public static void IncrementLetter(SectionModel section, int index)
    {
        // Lone and combined players are left unchanged.
        if (!HasLetter(section, index))
        {
            // Nothing is stored.
            return;
        }
        // A copy, edited and stored after Renumber.
        var players = Materialise(section).ToList();
        // The player as stored, before the letter moves.
        var player = players[index];
        // A player that already has a letter skips one more. A group start with no letter is given
        // the first one. For example, a start at SubNumber 0 with one repeat reads 0 and 1, and
        // after this the repeat reads 1 and 2.
        players[index] = player.NumberWithPrevious || player.SubNumber != 0
            ? player with { SkipLettersBefore = player.SkipLettersBefore + 1 }
            : player with { SubNumber = 1, SkipLettersBefore = 0 };
        // Renumber carries the new letter on through every bracketed part after it.
        section.Players = Renumber(players);
    }

    /// Whether a player's letter can step back one.
    public static bool CanDecrementLetter(SectionModel section, int index)
    {
        // A player with no letter has nothing to step back.
        if (!HasLetter(section, index))
        {
            // False, so DecrementLetter does nothing.
            return false;
        }
        // HasLetter has already checked that the index is in range.
        var player = Materialise(section)[index];
        // A skip can always be taken back. Otherwise only a group start holding its first letter
        // can drop it, which a bracketed part with no skips cannot do.
        return player.SkipLettersBefore > 0 || (!player.NumberWithPrevious && player.SubNumber > 0);
    }

    /// Steps a player's letter back one, to the previous one — dropping it when there are
    /// none left, which makes the group's first player an ordinary number again.
    public static void DecrementLetter(SectionModel section, int index)
    {
        // The same conditions CanDecrementLetter reports, so a disabled control and a call agree.
        if (!CanDecrementLetter(section, index))
        {
            // Nothing is stored.
            return;
        }
        // A copy, edited and stored after Renumber.
        var players = Materialise(section).ToList();
        // The player as stored.
        var player = players[index];
        // Skips are taken back first. Only a start with no skips left loses its letter. For
        // example, a start at 1 and a repeat at 2 become 0 and 1.
        players[index] = player.SkipLettersBefore > 0
            ? player with { SkipLettersBefore = player.SkipLettersBefore - 1 }
            : player with { SubNumber = 0 };
        // Renumber passes the change on to the rest of the group.
        section.Players = Renumber(players);
    }

    /// Sets how many unused parts skip before the player's own part. A group's first
    /// player isn't the group's whole story — its own number row skips the same parts —
    /// so this belongs to any player with a number of its own.
    public static void SetSkipNumbersBefore(SectionModel section, int index, int count)
    {
        // A copy of the stored players.
        var players = Materialise(section).ToList();
        // Bracketed and combined players share a number, so a skip before them has no meaning.
        if (players[index].NumberWithPrevious || players[index].CombinedWithPrevious)
        {
            // The section is unchanged.
            return;
        }
        // Negative counts become 0.
        players[index] = players[index] with { SkipNumbersBefore = Math.Max(0, count) };
        // The list is stored as it is, without Recount or Renumber.
        section.Players = players;
    }

    /// Whether an instrument of a player can be labelled as an Audio or Score reference:
    /// the player's own part, or a separately-listed instrument that is not a section
    /// default.
    public static bool CanDesignate(SectionModel section, int index, int instrumentIndex)
    {
        // The stored player, read only.
        var player = Materialise(section)[index];
        // An index past the player's instruments counts as its own part, for example on a player
        // with no listed instruments. A section default other than the player's own part cannot be
        // labelled.
        return instrumentIndex >= player.Instruments.Count
            || instrumentIndex == player.SectionPartIndex
            || !player.Instruments[instrumentIndex].IsSectionDefault;
    }

    /// Labels one of a player's parts as an Audio or Score reference, or takes the label
    /// off again. The player's own part labels the player; a separately-listed instrument
    /// is labelled on its own. Repeats of the same label are numbered.
    public static void SetInstrumentDesignation(SectionModel section, int index, int instrumentIndex, PartDesignation designation)
    {
        // The same rule CanDesignate reports.
        if (!CanDesignate(section, index, instrumentIndex))
        {
            // Nothing is stored.
            return;
        }
        // Read before the label changes, so its old designation and display number decide below.
        var player = Materialise(section)[index];
        // The player's own part labels the whole player through SetLabel.
        if (instrumentIndex >= player.Instruments.Count || instrumentIndex == player.SectionPartIndex)
        {
            // An unlabelled player, or one given the label it already has, keeps the
            // number it shows.
            SetLabel(section, index, designation,
                player.Designation == PartDesignation.None || player.Designation == designation
                    ? player.DisplayNumber
                    : null);
            // Runs after SetLabel has stored the change, so it re-reads the section and sees the
            // new label among the others.
            NumberRepeatedPartDesignation(section, index, designation);
        }
        else
        {
            // A named instrument is labelled alone. EditInstruments supplies a section default
            // first if the player lists none.
            EditInstruments(section, index, (instruments, _) =>
                instruments[instrumentIndex] = instruments[instrumentIndex] with { Designation = designation });
            // Numbers repeats of the same sound with the same label.
            NumberRepeatedInstrumentDesignation(section, index, instrumentIndex, designation);
        }
    }

    // When at least two parts now carry the same kind of label, none of them else
    // numbering which one of them plays — so they take 1, 2, …, in part order; one being
    // added to an existing group joins it at the group's next number.
    private static void NumberRepeatedPartDesignation(SectionModel section, int index, PartDesignation designation)
    {
        // The section as SetLabel just left it.
        var players = Materialise(section).ToList();
        // Clearing a label numbers nothing, and an Overdub takes its number from its main.
        if (designation == PartDesignation.None || players[index].IsOverdub)
        {
            return;
        }
        // Indices of every non-Overdub player with this designation, in list order. The edited
        // player is among them.
        var alike = players
            .Select((player, i) => (player, i))
            .Where(p => !p.player.IsOverdub && p.player.Designation == designation)
            .Select(p => p.i)
            .ToList();
        // A single player with a label keeps whatever number it has.
        if (alike.Count < 2)
        {
            // Nothing is stored.
            return;
        }
        // No player in the group has a number yet, so all of them are counted.
        if (alike.All(i => players[i].DisplayNumber is null))
        {
            // For example, Scores at players 0, 2 and 5 become 1, 2 and 3.
            for (var n = 0; n < alike.Count; n++)
            {
                // Each player is replaced with its DisplayNumber set.
                players[alike[n]] = players[alike[n]] with { DisplayNumber = n + 1 };
            }
        }
        else if (players[index].DisplayNumber is null)
        {
            // The newly labelled player joins after the highest number in the group, with
            // unnumbered ones counting as 0. For example, others at 1 and 3 give it 4.
            players[index] = players[index] with { DisplayNumber = alike.Max(i => players[i].DisplayNumber ?? 0) + 1 };
        }
        else
        {
            // The edited player already has a number, so nothing changes.
            return;
        }
        // Only reached when a number was written.
        section.Players = players;
    }

    // The same for separately-listed instruments across the section that name the same
    // sound: they count up through the section, each kind of score or recording on its
    // own, in the order its players come in. A count only takes over when every entry of
    // a kind is still unnumbered; one being turned into an entry joins an existing group
    // at its next number.
    private static void NumberRepeatedInstrumentDesignation(
        SectionModel section,
        int index,
        int instrumentIndex,
        PartDesignation designation)
    {
        // The section as EditInstruments just stored it.
        var players = Materialise(section).ToList();
        // There is nothing to number when the label was cleared, when the player is an Overdub, or
        // when the index points past the instruments, which is the player's own part.
        if (designation == PartDesignation.None
            || players[index].IsOverdub
            || instrumentIndex >= players[index].Instruments.Count)
        {
            // Nothing is stored.
            return;
        }
        // Entries are grouped by instrument id when there is one, otherwise by their lower-cased
        // text with the number removed.
        var key = InstrumentKey(players[index].Instruments[instrumentIndex]);
        // Pairs of player index and instrument index, in section order.
        var alike = new List<(int Player, int Instrument)>();
        // The search covers every player in the section, not only the edited one.
        for (var p = 0; p < players.Count; p++)
        {
            // Overdubs are passed over whatever they list.
            if (players[p].IsOverdub)
            {
                // An Overdub plays the part of the player before it, whatever its
                // instruments sound like.
                continue;
            }
            // Each player's instruments are searched in their listed order.
            var instruments = players[p].Instruments;
            // Every slot is checked, so one player can contribute several entries.
            for (var i = 0; i < instruments.Count; i++)
            {
                // The player's own part and section defaults are excluded. Only entries with the
                // same designation and key match, including the one just labelled.
                if (i != players[p].SectionPartIndex
                    && !instruments[i].IsSectionDefault
                    && instruments[i].Designation == designation
                    && InstrumentKey(instruments[i]) == key)
                {
                    // Kept in player and instrument order, which sets the 1, 2, … order below.
                    alike.Add((p, i));
                }
            }
        }
        // A lone entry keeps its number or lack of one.
        if (alike.Count < 2)
        {
            // Nothing is stored.
            return;
        }
        // Counting starts only when no matching entry has a number.
        if (alike.All(at => NumberAt(at) is null))
        {
            // For example, three matching entries across two players become 1, 2 and 3 in list
            // order.
            for (var n = 0; n < alike.Count; n++)
            {
                // Each entry is written through the local helper.
                SetNumberAt(alike[n], n + 1);
            }
        }
        else if (NumberAt((index, instrumentIndex)) is null)
        {
            // The edited entry joins after the highest number, with unnumbered entries counting as
            // 0. For example, 1 and 2 give 3.
            var number = alike.Max(at => NumberAt(at) ?? 0) + 1;
            // Only the edited entry changes.
            SetNumberAt((index, instrumentIndex), number);
        }
        else
        {
            // The edited entry already has a number, so nothing is stored.
            return;
        }
        // The local helpers wrote into `players`, which is stored here.
        section.Players = players;

        // Reads the current number of an entry, including any written earlier in this call.
        int? NumberAt((int Player, int Instrument) at) =>
            players[at.Player].Instruments[at.Instrument].Number;

        // Replaces one entry on one player, leaving that player's other instruments as they are.
        void SetNumberAt((int Player, int Instrument) at, int number)
        {
            // ToArray makes a new array, so the array held by the previous PlayerSpec is not
            // written to.
            var instruments = players[at.Player].Instruments.ToArray();
            // The entry is replaced with the one WithNumber returns.
            instruments[at.Instrument] = instruments[at.Instrument].WithNumber(number);
            // The player record is replaced with the new array.
            players[at.Player] = players[at.Player] with { Instruments = instruments };
        }
    }

    // Parts of the same work are the same part, whichever of its names each is given.
    // A sound no work recognised produces parts nothing else line up with, so it is
    // told apart by its name.
    private static string InstrumentKey(InstrumentRef instrument) =>
        instrument.InstrumentId?.ToString()
        ?? instrument.WithNumber(null).Text.ToLowerInvariant();

    /// Sets a part's subnumber — the sub-part a player that can't split itself into
    /// different reels says its part is, with 0 saying it isn't one at all.
    public static void SetInstrumentSubNumber(SectionModel section, int index, int instrumentIndex, int subNumber)
    {
        // EditInstruments adds a section default when the player lists none, so the list is never
        // empty here.
        EditInstruments(section, index, (instruments, _) =>
        {
            // An index past the end edits the last instrument. For example, index 5 on two
            // instruments edits index 1.
            var at = Math.Min(instrumentIndex, instruments.Count - 1);
            // Negative subnumbers become 0.
            instruments[at] = instruments[at] with { SubNumber = Math.Max(0, subNumber) };
        });
    }

    /// Sets the custom name to show for a player's heading — what to look it up as
    /// yourself when its instruments can't.
    public static void SetCustomName(SectionModel section, int index, string? customName)
    {
        // A copy of the stored players.
        var players = Materialise(section).ToList();
        // Blank or whitespace-only names are stored as null. Others are trimmed, so "  Solo " is
        // stored as "Solo".
        players[index] = players[index] with
        {
            CustomName = string.IsNullOrWhiteSpace(customName) ? null : customName.Trim()
        };
        // Stored as is; a name changes no numbering.
        section.Players = players;
    }

    /// Whether a player's number can step up to the next file number — anything but the
    /// second of a group of two sharing one.
    public static bool CanIncrementFileNumber(SectionModel section, int index) =>
        !Materialise(section)[index].CombinedWithPrevious;

    /// Steps a player's number up one: a player sharing the number before it takes its
    /// own again; otherwise one more number is skipped before it.
    public static void IncrementFileNumber(SectionModel section, int index)
    {
        // Read once. The calls below re-read the section themselves.
        var player = Materialise(section)[index];
        // A combined player shares its group's number and has none to step.
        if (player.CombinedWithPrevious)
        {
            // Nothing changes.
            return;
        }
        // A bracketed part first steps up by taking its own number again.
        if (player.NumberWithPrevious)
        {
            // SetNumberWithPrevious with false always goes ahead and clears the part's skips.
            SetNumberWithPrevious(section, index, false);
        }
        else
        {
            // A part with its own number skips one more before it. For example, a skip of 1
            // becomes 2.
            SetSkipNumbersBefore(section, index, player.SkipNumbersBefore + 1);
        }
    }

    /// Whether a player's number can step down to the previous file number — only where
    /// it is being pushed up or could share the number before it.
    public static bool CanDecrementFileNumber(SectionModel section, int index)
    {
        // The stored player, read only.
        var player = Materialise(section)[index];
        // A bracketed part is already as low as it goes. Any other part can step down when it has
        // skips to take back or a previous part to share with.
        return !player.CombinedWithPrevious
            && !player.NumberWithPrevious
            && (player.SkipNumbersBefore > 0 || CanNumberWithPrevious(section, index));
    }

    /// Steps a player's number down one, by pulling back what was being skipped if
    /// anything, or otherwise giving it the number the player before it has. 
    public static void DecrementFileNumber(SectionModel section, int index)
    {
        // The same rule CanDecrementFileNumber reports.
        if (!CanDecrementFileNumber(section, index))
        {
            // Nothing changes.
            return;
        }
        // Read after the check. The calls below re-read the section.
        var player = Materialise(section)[index];
        // Skips are taken back before sharing. For example, a skip of 2 goes to 1, then 0, and
        // only then does the part join the number before it.
        if (player.SkipNumbersBefore > 0)
        {
            // The count drops by one, and SetSkipNumbersBefore stores it.
            SetSkipNumbersBefore(section, index, player.SkipNumbersBefore - 1);
        }
        else
        {
            // No skips are left, so the part joins a bracket with the part before it.
            // CanDecrementFileNumber has already confirmed there is one.
            SetNumberWithPrevious(section, index, true);
        }
    }

    // A group spends one number between all of its parts — bracketed or not — and
    // every part of a group of two or more counts it up, so a run of two is numbered
    // 1, 2: telling its parts apart rather than one part making two passes for the
    // same number. A repeated part takes 2, 3, …, a bracket (NumberWithPrevious)
    // having its number stepped along after the previous part's.
    private static bool IsGroupStart(IReadOnlyList<PlayerSpec> players, int index) =>
        index < players.Count
        && !players[index].CombinedWithPrevious
        && !players[index].NumberWithPrevious
        && NextPart(players, index) is { } next
        && players[next].NumberWithPrevious;

    /// <summary>
    /// The index of the first player of the group before the one holding `index`, or null when that
    /// group is the first.
    /// </summary>
    private static int? PreviousPart(IReadOnlyList<PlayerSpec> players, int index)
    {
        // The first of a group of combined players is its part; the part before it is
        // the first of the group before.
        var first = index;
        // Walks back over combined players to the head of their group.
        while (first > 0 && players[first].CombinedWithPrevious)
        {
            first--;
        }
        // The head is the first player, so there is no earlier group.
        if (first == 0)
        {
            // Callers treat null as having no previous part.
            return null;
        }
        // This is the last player of the previous group.
        var previous = first - 1;
        // Walks back to that group's head. For example, in A, A', B, B' with the primed players
        // combined, index 3 gives 0.
        while (previous > 0 && players[previous].CombinedWithPrevious)
        {
            previous--;
        }
        // Never negative, since the walk stops at 0.
        return previous;
    }

    /// <summary>
    /// The index of the first player after `index` that is not combined into it, or null when none
    /// follows.
    /// </summary>
    private static int? NextPart(IReadOnlyList<PlayerSpec> players, int index)
    {
        // Starts just after the given player.
        var next = index + 1;
        // Combined players belong to the current group and are passed over.
        while (next < players.Count && players[next].CombinedWithPrevious)
        {
            next++;
        }
        // Null when the list ends inside the group.
        return next < players.Count ? next : null;
    }

    // A group counts its parts from its own number, so a bracketed part an Overdub
    // leads (or a run of parts an overdub spoiled) isn't stranded somewhere before
    // the parts that came before it, and whatever held a player's number down, above
    // its neighbour, is dropped — a part that numbers itself plays as what it says it is.
    private static List<PlayerSpec> Renumber(List<PlayerSpec> players)
    {
        // First pass: a flag that cannot apply is cleared, and combined players are stripped of
        // their numbering fields.
        for (var i = 0; i < players.Count; i++)
        {
            // Index 0 has nothing to combine with.
            if (players[i].CombinedWithPrevious && i == 0)
            {
                // Nothing for the player to combine with.
                players[i] = players[i] with { CombinedWithPrevious = false };
            }
            // A combined player carries no bracket, letter or skip of its own.
            if (players[i].CombinedWithPrevious)
            {
                players[i] = players[i] with
                {
                    NumberWithPrevious = false,
                    SubNumber = 0,
                    SkipNumbersBefore = 0,
                    SkipLettersBefore = 0
                };
            }
        }
        // Indices of the parts, which are the players that are not combined. Brackets and letters
        // are worked out over these alone.
        var partIndices = Enumerable.Range(0, players.Count).Where(i => !players[i].CombinedWithPrevious).ToArray();
        // Second pass, over parts only.
        for (var k = 0; k < partIndices.Length; k++)
        {
            var player = players[partIndices[k]];
            // The first part has no part before it to share a number with.
            if (player.NumberWithPrevious && k == 0)
            {
                // Nothing for the player to take its number from.
                players[partIndices[k]] = player with { NumberWithPrevious = false };
            }
        }
        // Third pass: each run of a start followed by bracketed parts is lettered.
        var k0 = 0;
        // k0 steps one part at a time. Bracketed parts fail the test below, because their run is
        // handled from its start.
        while (k0 < partIndices.Length)
        {
            // Only a part with its own number starts a run.
            if (!players[partIndices[k0]].NumberWithPrevious)
            {
                // `end` becomes the first part after the run.
                var end = k0 + 1;
                // Bracketed parts directly after the start belong to its run.
                while (end < partIndices.Length && players[partIndices[end]].NumberWithPrevious)
                {
                    // One more bracketed part joins the run.
                    end++;
                }
                // A run of one means no bracket follows.
                if (end == k0 + 1)
                {
                    // A player on its own just plays at its own number.
                    players[partIndices[k0]] = players[partIndices[k0]] with { SubNumber = 0, SkipLettersBefore = 0 };
                }
                else
                {
                    // The start of a bracketed run.
                    var anchor = players[partIndices[k0]];
                    // A start with a letter counts from 1 plus its skipped letters, and one
                    // without counts from 0. For example, SubNumber 1 with 2 skipped letters gives
                    // 3.
                    var count = anchor.SubNumber > 0 ? 1 + Math.Max(0, anchor.SkipLettersBefore) : 0;
                    // The start's letter and skip are rewritten to agree with the count.
                    players[partIndices[k0]] = anchor with
                        { SubNumber = count, SkipLettersBefore = count > 0 ? count - 1 : 0 };
                    // Each bracketed part counts on by one plus its own skipped letters.
                    for (var k1 = k0 + 1; k1 < end; k1++)
                    {
                        // Read as stored before this pass.
                        var repeat = players[partIndices[k1]];
                        // Negative skips are read as 0.
                        var letters = Math.Max(0, repeat.SkipLettersBefore);
                        // Continuing the example above, a repeat with no skips gets 4, and the
                        // next with one skip gets 6.
                        count += 1 + letters;
                        // A letter keeps what it says: a repeat told apart from the ones already
                        // named sends the reels on, and two that meet alike ask for one.
                        players[partIndices[k1]] = repeat with
                            { SubNumber = count, SkipNumbersBefore = 0, SkipLettersBefore = letters };
                    }
                }
            }
            // Moves to the next part, whether or not a run started here.
            k0++;
        }
        // The same list that was passed in, changed in place.
        return players;
    }

    /// Adds an instrument after the others on a player.
    public static void AddInstrument(SectionModel section, int index, InstrumentRef instrument)
    {
        // EditInstruments supplies a section default first when the player lists none, so the
        // added instrument follows it.
        EditInstruments(section, index, (instruments, _) => instruments.Add(instrument));
    }

    /// Adds a section default, which the section names by its own part.
    public static void AddSectionPart(SectionModel section, int index)
    {
        // The part this player would count on to from the players before it.
        var part = NumberAfter(Materialise(section), index);
        // The part EditInstruments passes is ignored; the one computed above is used instead.
        EditInstruments(section, index, (instruments, _) => instruments.Add(InstrumentRef.SectionDefault(part)));
    }

    /// Removes an instrument from a player, leaving the section default if it is the last.
    public static void RemoveInstrument(SectionModel section, int index, int instrumentIndex)
    {
        // An index past the player's instruments removes nothing.
        if (instrumentIndex >= Materialise(section)[index].Instruments.Count)
        {
            return;
        }
        // Worked out before the edit, in case the list empties.
        var part = NumberAfter(Materialise(section), index);
        // Applied to a copy that EditInstruments stores.
        EditInstruments(section, index, (instruments, _) =>
        {
            // Removes the chosen instrument.
            instruments.RemoveAt(instrumentIndex);
            // A player is never left with no instruments.
            if (instruments.Count == 0)
            {
                // The emptied player is refilled with a section default at the part computed
                // above.
                instruments.Add(InstrumentRef.SectionDefault(part));
            }
        });
    }

    /// Moves an instrument from one position on a player to another.
    public static void MoveInstrument(SectionModel section, int index, int from, int to)
    {
        // Both positions are checked against the stored player's instrument count.
        var instrumentCount = Materialise(section)[index].Instruments.Count;
        // Out-of-range or equal positions leave the player unchanged.
        if (from == to || from < 0 || to < 0 || from >= instrumentCount || to >= instrumentCount)
        {
            return;
        }
        // Applied to a copy that EditInstruments stores.
        EditInstruments(section, index, (instruments, _) =>
        {
            // Taken before removal, since removal shifts the later entries.
            var instrument = instruments[from];
            // `to` is applied to the shortened list. For example, moving 0 to 2 in [a, b, c] gives
            // [b, c, a].
            instruments.RemoveAt(from);
            instruments.Insert(to, instrument);
        });
    }

    /// Records what number a player says the part is: for an Overdub it plays the File
    /// Number beside its own; otherwise a naming instrument carries the number. Setting
    /// one is how parts that don't share a number get told apart again.
    public static void SetInstrumentNumber(SectionModel section, int index, int instrumentIndex, int? number)
    {
        // A copy of the stored players.
        var players = Materialise(section).ToList();
        // Null when the index points past the player's instruments, which is its own part.
        var instrument = players[index].Instruments.Count > instrumentIndex
            ? players[index].Instruments[instrumentIndex]
            : null;
        // An Overdub with no named instrument at this slot: the number is the part it plays.
        if (players[index].IsOverdub && (instrument is null || instrument.IsSectionDefault))
        {
            // A labelled Overdub shows the number directly on the player.
            if (players[index].Designation != PartDesignation.None)
            {
                // A labelled Overdub has nothing to show as its part until a number is given,
                // and its instruments never stand for what it plays anyway.
                players[index] = players[index] with
                {
                    DisplayNumber = number is > 0 ? number : null
                };
                // Stored without renumbering.
                section.Players = players;
                return;
            }
            // The unlabelled Overdub's instruments, used to carry its part.
            var instruments = players[index].Instruments;
            // A number puts a section default at that part, at least 1, into the chosen slot. A
            // player with no instruments gets one.
            if (number is { } part)
            {
                // For example, number 0 on an empty list gives one section default at part 1.
                instruments = instruments.Count == 0
                    ? [InstrumentRef.SectionDefault(Math.Max(1, part))]
                    : instruments.Select((reference, i) =>
                        i == instrumentIndex ? InstrumentRef.SectionDefault(Math.Max(1, part)) : reference)
                        .ToArray();
            }
            else if (instruments.Count <= 1)
            {
                // Clearing the number on a player with at most one instrument leaves it with none.
                instruments = [];
            }
            // An unlabelled Overdub's number lives in its instruments, not in DisplayNumber.
            players[index] = players[index] with
            {
                Instruments = instruments,
                DisplayNumber = null
            };
            // Stored without renumbering.
            section.Players = players;
        }
        else if (instrument is null || instrument.IsSectionDefault)
        {
            // A labelled part's number goes through SetLabel, with 0 or a negative number stored
            // as null.
            if (players[index].Designation != PartDesignation.None)
            {
                // A label is what the part says the players' number means, so what a part
                // of the section says is only ever which part it plays.
                SetLabel(section, index, players[index].Designation,
                    number is > 0 ? number : null);
            }
            else
            {
                // The player plays the part the number says; what follows is counted on
                // from it, as the sequence stood before the change.
                var part = Math.Max(1, number ?? 1);
                // The snapshot is taken before the change, so the players after this one count on
                // from its new part.
                var sequence = Sequence(players);
                // Marking the player as not counting on makes Recount keep the number set below.
                sequence.CountsOn[index] = false;
                // For example, setting part 5 on the second of parts 1, 2, 3 shows 5, and the
                // third, which counted on, becomes 6.
                players[index] = (players[index].SectionPartIndex >= 0
                    ? WithPart(players[index], part)
                    : players[index]) with { DisplayNumber = part };
                // Recount carries the new part through the rest of the list.
                Recount(players, sequence);
                // Stored without Renumber.
                section.Players = players;
            }
        }
        else
        {
            // A named instrument carries its own number through WithNumber.
            EditInstruments(section, index, (instruments, _) =>
                instruments[instrumentIndex] = instruments[instrumentIndex].WithNumber(number));
        }
    }

    // Applies a change to one player's separately-listed instruments, giving it a section
    // default to start from when it has none — most players are single instruments.
    private static void EditInstruments(
        SectionModel section,
        int index,
        Action<List<InstrumentRef>, int> edit)
    {
        // A copy of the stored players.
        var players = Materialise(section).ToList();
        // The player's position in the list, where Overdubs share their main's position. It is at
        // least 1.
        var part = Math.Max(1, Positions(players)[index]);
        // A copy of the instruments, so the edit callback never writes to the stored list.
        var instruments = players[index].Instruments.ToList();
        // A player with no listed instruments is treated as a single section default.
        if (instruments.Count == 0)
        {
            // The default is placed at the player's position.
            instruments.Add(InstrumentRef.SectionDefault(part));
        }
        // The callback receives the list and the position, and may add to, remove from or replace
        // entries.
        edit(instruments, part);
        // The edited list replaces the player's instruments.
        players[index] = players[index] with { Instruments = instruments };
        // Stored without Recount or Renumber.
        section.Players = players;
    }

    /// <summary>
    /// Used by the edits that change how many players there are.
    /// </summary>
    private static void Apply(SectionModel section, List<PlayerSpec> players)
    {
        // The edited list becomes the section's players.
        section.Players = players;
        // The section's count follows the list length.
        section.NumberOfPlayersInSection = players.Count;
    }

    // A section default labelled with the part it plays, which the section names by itself.
    private static PlayerSpec SectionInstrumentAt(int position) => new(
        [InstrumentRef.SectionDefault(position)],
        null,
        PartDesignation.None,
        null);

    /// <summary>
    /// SectionPartIndex must be a valid index into Instruments. SetLabel, SetOverdub and Recount's
    /// Overdub branch therefore check that it is not negative first.
    /// </summary>
    private static PlayerSpec WithPart(PlayerSpec player, int part)
    {
        // ToArray makes a new array, so the player being replaced keeps its own.
        var instruments = player.Instruments.ToArray();
        // Only the text of the player's own part changes; the part number is written as its text.
        instruments[player.SectionPartIndex] = instruments[player.SectionPartIndex]
            with
        { Text = part.ToString() };
        // The player record is replaced with the new array.
        return player with { Instruments = instruments };
    }

    /// <summary>
    /// The part a plain player at `index` would count on to: one more than what
    /// PlayerNumbering.NumberAfter gives for the players before it.
    /// </summary>
    private static int NumberAfter(IReadOnlyList<PlayerSpec> players, int index) =>
        PlayerNumbering.NumberAfter(players.Take(index)) + 1;

    // The last player before an index that is not an Overdub — the main player its
    // Overdubs follow.
    private static PlayerSpec? MainBefore(IReadOnlyList<PlayerSpec> players, int index) =>
        players.Take(index).LastOrDefault(player => !player.IsOverdub);

    /// <summary>
    /// One entry per player, aligned by index with the player list it was taken from. The lists
    /// must be inserted into and removed from together.
    /// </summary>
    private sealed class PartSequence(List<bool> countsOn, List<int?> numbers)
    {
        /// <summary>
        /// True where a player takes one more than the part before it; false where it keeps its own
        /// number.
        /// </summary>
        public List<bool> CountsOn { get; } = countsOn;
        /// <summary>
        /// Each player's plain part as it stood when the snapshot was taken, or null where it has
        /// none.
        /// </summary>
        public List<int?> Numbers { get; } = numbers;

        /// <summary>
        /// Keeps the snapshot aligned when a player is inserted.
        /// </summary>
        public void Insert(int index)
        {
            // A new player counts on from the part before it.
            this.CountsOn.Insert(index, true);
            this.Numbers.Insert(index, null);
        }

        /// <summary>
        /// Keeps the snapshot aligned when a player is removed.
        /// </summary>
        public void RemoveAt(int index)
        {
            this.CountsOn.RemoveAt(index);
            this.Numbers.RemoveAt(index);
        }
    }

    /// Counts the parts a section plays by — unused parts included — as one edit step took
    /// it, which the renumbering below works from.
    private static PartSequence Sequence(List<PlayerSpec> players)
    {
        // Whether each player counts on from the one before it.
        var countsOn = new List<bool>();
        var numbers = new List<int?>();
        var part = 0;
        foreach (var player in players)
        {
            var numbered = PlayerNumbering.PlainPartOf(player);
            numbers.Add(numbered);
            // A player counts on only when its plain part is exactly one more than the running
            // part and it shows no display number. For example, with parts 1, 2, 5, the third does
            // not count on, so Recount keeps it at 5.
            countsOn.Add(numbered == part + 1 && player.DisplayNumber is null);
            // The running part advances by whatever PlayerNumbering.NumberAfter gives for this
            // player.
            part = PlayerNumbering.NumberAfter(part, player);
        }
        return new PartSequence(countsOn, numbers);
    }

    /// Carries one edit step through a sequence of the section: the part every main part number
    /// counts up from — passing over unused parts, and over main parts an Overdub took its
    /// count — and what every Overdub plays from where it stands.
    private static void Recount(List<PlayerSpec> players, PartSequence sequence)
    {
        // The last part given out so far.
        var part = 0;
        // Index of the last non-Overdub player, which the Overdubs after it follow.
        int? header = null;
        // The part each player was given in this pass, indexed like the list.
        var counted = new int?[players.Count];
        // Walks the players in order, giving each plain part its number.
        for (var i = 0; i < players.Count; i++)
        {
            // Read before this step replaces it.
            var player = players[i];
            // A player with a plain part gets a number in this pass.
            if (PlayerNumbering.PlainPartOf(player) is { } number)
            {
                // Counting on gives one more than the running part. Otherwise the player keeps the
                // number it already had.
                var playersPart = sequence.CountsOn[i] ? part + 1 : number;
                // A player that counts on shows no display number; a pinned one keeps its own.
                players[i] = WithPart(player, playersPart) with
                    { DisplayNumber = sequence.CountsOn[i] ? null : player.DisplayNumber };
                // Remembered so the Overdubs after it can follow.
                counted[i] = playersPart;
                // The players after it count on from here.
                part = playersPart;
                // This player becomes the main that later Overdubs follow.
                header = i;
            }
            else if (!player.IsOverdub)
            {
                // Other non-Overdub players advance the count without being renumbered.
                part = PlayerNumbering.NumberAfter(part, player);
                header = i;
            }
            else
            {
                // An Overdub follows its main only when it is unlabelled, has a part of its own,
                // and showed exactly the main's old number. For example, a main moved from 3 to 4
                // takes its Overdub at 3 along to 4, and an Overdub at 7 stays at 7.
                if (header is { } main
                    && player.Designation == PartDesignation.None
                    && player.SectionPartIndex >= 0
                    && sequence.Numbers[main] is { } playersPart
                    && counted[main] is { } mainPart
                    && PlayerNumbering.PartOf(player) == playersPart)
                {
                    // The Overdub takes the main's new part.
                    players[i] = WithPart(player, mainPart);
                }
            }
        }

        // A labelled player's own part is put back to its place in the list.
        var parts = Positions(players);
        // A second pass, after Positions has been taken for the whole list.
        for (var i = 0; i < players.Count; i++)
        {
            // Only labelled players whose own part differs from their position are changed.
            if (players[i].Designation != PartDesignation.None
                && players[i].SectionPartIndex >= 0
                && PlayerNumbering.PartOf(players[i]) != parts[i])
            {
                // For example, a labelled third player whose part text reads 5 is set back to 3.
                players[i] = WithPart(players[i], parts[i]);
            }
        }
    }

    // The part every player — Overdubs taking the number of the main player they follow — plays.
    private static List<int> Positions(IEnumerable<PlayerSpec> players)
    {
        // The position of the last non-Overdub player seen.
        var position = 0;
        // Each non-Overdub advances the position, and an Overdub shares the one before it. For
        // example, main, Overdub, main gives 1, 1, 2; a leading Overdub gets 1.
        return players.Select(p => p.IsOverdub ? Math.Max(1, position) : ++position).ToList();
    }
}
