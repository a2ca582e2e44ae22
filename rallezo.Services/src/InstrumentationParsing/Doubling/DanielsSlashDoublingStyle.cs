/*
 * Converts between the slash doubling string and a list of PlayerSpec records, and checks the
 * string for notation mistakes. Parse splits the text on '.', turns gap parts into the next part's
 * SkipNumbersBefore, peels off a trailing '@' mark, splits '&' into combined players and reads
 * each one through ParsePlayer. Two passes then mark which lettered parts share the previous
 * part's number and how many letters each one skips. Format walks the records back, rebuilding
 * gaps and '&' joins, and chooses each part's '@' mark by looking at the next part. GetProblem
 * runs text checks first and then parses to check the lettering.
 */
using System.Text.RegularExpressions;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Doubling;

/// <summary>
/// A slash doubling notation: instruments played by one player are joined
/// by "/", players on one part by "&amp;", parts by ".".
/// </summary>
/// <remarks>
/// An underscore stands for a skipped part number. A trailing "@letter"
/// gives a part its sub-number; a bare trailing "@" ties the part to the
/// next one, which must then be lettered. <see cref="GetProblem"/> rejects
/// a trailing gap, an empty side of "&amp;" and sub-numbers that don't
/// follow on from the part before them.
/// </remarks>
public sealed class DanielsSlashDoublingStyle : IDoublingStyle
{
    /// <summary>The part separator, '.'.</summary>
    public const char PlayerSeparator = '.';

    /// <summary>The instruments-on-one-player separator, '/'.</summary>
    public const char DoublingSeparator = '/';

    /// <summary>
    /// The mark before a part's sub-number letter; on its own it ties the
    /// part to the next one.
    /// </summary>
    public const char SubNumberMark = '@';

    /// <summary>The gap mark: a skipped part number.</summary>
    public const string Gap = "_";

    /// <summary>
    /// The marker that puts several players on one part:
    /// <c>Bass&amp;Tenor</c> is two players on the same part.
    /// </summary>
    public const char CombineMark = '&';

    /// <summary>
    /// Null when the style is built without an overdub word, so ParsePlayer never finds an overdub
    /// and every player advances the position.
    /// </summary>
    private readonly Regex? _overdubPattern;
    private readonly PartDesignationWords _designations;

    /// <param name="overdubAbbreviation">
    /// The word that marks an overdub, or null for no overdub support.
    /// </param>
    /// <param name="designations">The part designation words to read and write.</param>
    public DanielsSlashDoublingStyle(string? overdubAbbreviation = null,
        PartDesignationWords? designations = null)
    {
        // The word is escaped so its punctuation matches literally, and the pattern is anchored at
        // the end so only a trailing overdub counts. One optional digit is captured: with "OD",
        // the text "Gtr OD2" matches at "OD2".
        _overdubPattern = string.IsNullOrWhiteSpace(overdubAbbreviation)
            ? null
            : new Regex(Regex.Escape(overdubAbbreviation) + @"\s*(\d?)$");
        // Falls back to PartDesignationWords.None so later calls need no null check; with None,
        // ReadsDesignations is false.
        _designations = designations ?? PartDesignationWords.None;
    }

    /// <summary>Whether this style reads part designation words.</summary>
    public bool ReadsDesignations => !_designations.IsEmpty;

    public IReadOnlyList<PlayerSpec> Parse(string? text)
    {
        // Null or blank text gives no players, which Format writes back as an empty string.
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<PlayerSpec>();

        int position = 0;
        // Counts the gaps since the last real part; they become the next part's SkipNumbersBefore.
        int emptyParts = 0;
        List<PlayerSpec> players = new();
        // One entry per non-gap part: the index of its first player, and whether the part ended in
        // a bare '@'. Only a part's head carries its sub-number, so the later passes look only at
        // these heads.
        List<(int First, bool Skipped)> parts = new();
        foreach (string part in text.Split(PlayerSeparator))
        {
            // Only a part that trims to exactly "_" is a gap, so "Fl._._.Cl" gives Cl a
            // SkipNumbersBefore of 2.
            if (part.Trim() == Gap)
            {
                emptyParts++;
                continue;
            }
            (string instruments, int subNumber, bool skipped) = ReadSubNumber(part);
            // Recorded before this part's players are added, so players.Count is the index its
            // head will take.
            parts.Add((players.Count, skipped));
            string[] combined = instruments.Split(CombineMark);
            for (int i = 0; i < combined.Length; i++)
            {
                // position counts the non-overdub players so far; ParsePlayer gives a regular
                // player position + 1 and gives an overdub the previous player's number.
                PlayerSpec player = ParsePlayer(combined[i], position);
                if (!player.IsOverdub) position++;
                players.Add(i == 0
                    ? player with { SubNumber = subNumber, SkipNumbersBefore = emptyParts }
                    : player with { CombinedWithPrevious = true });
            }
            // Gaps attach only to the part right after them, so trailing gaps are dropped here,
            // which is why GetProblem reports them.
            emptyParts = 0;
        }
        // Sharing runs first because the letter-skip count depends on NumberWithPrevious.
        return WithLetterSkips(WithSharedNumbers(players, parts));
    }

    public string Format(IReadOnlyList<PlayerSpec> players)
    {
        int position = 0;
        List<(string Text, int Head)> parts = new();
        for (int i = 0; i < players.Count; i++)
        {
            PlayerSpec player = players[i];
            // Mirrors Parse: overdubs don't advance the position, and Math.Max keeps an overdub
            // before any regular player at 1, as ParsePlayer does.
            if (!player.IsOverdub) position++;
            string text = FormatPlayer(player, Math.Max(1, position));
            // A combined player joins the last part with '&'; one with nothing before it starts
            // its own part.
            if (player.CombinedWithPrevious && parts.Count > 0)
                parts[^1] = (parts[^1].Text + CombineMark + text, parts[^1].Head);
            else
            {
                // Gap entries get Head -1, so they receive no sub-number mark and are left out of
                // heads.
                parts.AddRange(Enumerable.Repeat((Text: Gap, Head: -1), Math.Max(0, player.SkipNumbersBefore)));
                parts.Add((text, i));
            }
        }
        // The heads are kept in part order, so SubNumberText can look at the part after each one.
        PlayerSpec[] heads = parts.Where(p => p.Head >= 0).Select(p => players[p.Head]).ToArray();
        int head = 0;
        // head advances only for real parts, as string.Join enumerates parts once in order, which
        // keeps it in step with heads.
        return string.Join(PlayerSeparator, parts.Select(p =>
            p.Head >= 0 ? p.Text + SubNumberText(heads, head++) : p.Text));
    }

    private static string SubNumberText(IReadOnlyList<PlayerSpec> parts, int index)
    {
        PlayerSpec player = parts[index];
        if (player.SubNumber > 0) return SubNumberMark + PlayerNumbering.ToLetter(player.SubNumber);
        PlayerSpec? next = index + 1 < parts.Count ? parts[index + 1] : null;
        // An unlettered part writes a bare '@' only when the next part shares its number as a
        // lettered part without a gap and the same-part rule for letter A doesn't already explain
        // it. Fl followed by Cl@A gives "Fl@.Cl@A", while Cl followed by Cl@A stays "Cl.Cl@A".
        return next is { NumberWithPrevious: true, SubNumber: > 0 }
            && next.SkipNumbersBefore == 0 && !(next.SubNumber == 1 && IsSamePart(player, next))
                ? SubNumberMark.ToString() : "";
    }

    /// <summary>
    /// Counts from the raw text without parsing: each non-gap part gives one player per '&amp;'
    /// piece, so "Fl.Cl&amp;Bsn._.Hn" counts 4.
    /// </summary>
    public int CountPlayers(string text) =>
        text.Split(PlayerSeparator)
            .Where(part => part.Trim() != Gap)
            .Sum(part => part.Split(CombineMark).Length);

    public string? GetProblem(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Checked on the raw text, because Parse drops trailing gaps silently.
        if (text.Split(PlayerSeparator)[^1].Trim() == Gap)
            return "A gap (_) needs a part after it.";
        // Gaps are removed so that parts[i] lines up with heads[i] below: every non-gap part
        // yields exactly one head.
        string[] parts = text.Split(PlayerSeparator).Where(part => part.Trim() != Gap).ToArray();
        // The @letter is stripped first, so "Fl&@A" is seen as having an empty right side.
        if (parts.Any(part => part.Contains(CombineMark)
            && ReadSubNumber(part).Instruments.Split(CombineMark).Any(piece => piece.Trim().Length == 0)))
            return "A combined part (&) needs a part on each side.";
        IReadOnlyList<PlayerSpec> players = Parse(text);
        PlayerSpec[] heads = players.Where(player => !player.CombinedWithPrevious).ToArray();
        // A bare '@' holds only when WithSharedNumbers tied the next part to it, which needs that
        // part to be lettered and to have no gap before it.
        for (int i = 0; i < heads.Length; i++)
            if (ReadSubNumber(parts[i]).Skipped && (i + 1 >= heads.Length || !heads[i + 1].NumberWithPrevious))
                return "A group start (" + SubNumberMark + ") needs the next part to be lettered.";
        for (int i = 0; i < heads.Length; i++)
        {
            PlayerSpec player = heads[i];
            PlayerSpec? next = i + 1 < heads.Length ? heads[i + 1] : null;
            if (player.SubNumber > 0 && !player.NumberWithPrevious && !(next != null && next.NumberWithPrevious))
            {
                string letter = PlayerNumbering.ToLetter(player.SubNumber);
                return i > 0 && heads[i - 1].SubNumber >= player.SubNumber
                    ? "Sub-number '" + letter + "' doesn't follow the part before it."
                    : "Sub-number '" + letter + "' is on its own: give the next part a later letter, "
                      + "or put it straight after the same part.";
            }
        }
        return null;
    }

    /// <summary>Splits a part's trailing @letter off: "Cl1@D" is Cl1, sub-number D.</summary>
    /// <remarks>
    /// A bare trailing '@' is the group mark (see <see cref="SubNumberMark"/>):
    /// it ties this part to the next one, which must then be lettered.
    /// </remarks>
    private static (string Instruments, int SubNumber, bool Skipped) ReadSubNumber(string part)
    {
        // The pattern needs '@', at most one letter and only spaces to the end; with no match the
        // part comes back whole with sub-number 0.
        Match match = SubNumberPattern.Match(part);
        if (!match.Success) return (part, 0, false);
        string letter = match.Groups[1].Value;
        // An empty capture is the bare group mark: sub-number 0 and Skipped true. In both cases
        // the text before '@' is kept untrimmed.
        return letter.Length == 0
            ? (part[..match.Index], 0, true)
            : (part[..match.Index], PlayerNumbering.FromLetter(letter[0]), false);
    }

    /// <summary>
    /// Marks each lettered part that continues the part before it, so that it
    /// shares that part's number: after a lettered part when its letter is
    /// later, after a group mark, or as letter A after the same part.
    /// </summary>
    private static IReadOnlyList<PlayerSpec> WithSharedNumbers(
        List<PlayerSpec> players, IReadOnlyList<(int First, bool Skipped)> parts)
    {
        // Starts at the second part, since the first has nothing to continue; a part after a gap
        // never shares a number.
        for (int part = 1; part < parts.Count; part++)
        {
            PlayerSpec player = players[parts[part].First];
            if (player.SubNumber == 0 || player.SkipNumbersBefore > 0) continue;
            PlayerSpec previous = players[parts[part - 1].First];
            // After a lettered part, the letter must be later: A then C shares, C then A doesn't.
            // After an unlettered part, it needs the bare '@', or letter A on the same part, as in
            // "Fl.Fl@A".
            bool covered = previous.SubNumber > 0
                ? player.SubNumber > previous.SubNumber
                : parts[part - 1].Skipped || (player.SubNumber == 1 && IsSamePart(previous, player));
            // Only NumberWithPrevious changes, so later iterations still compare against the
            // letters as parsed.
            if (covered) players[parts[part].First] = player with { NumberWithPrevious = true };
        }
        return players;
    }

    /// <summary>
    /// Fills in SkipLettersBefore: how many letters a lettered part skips
    /// after the last letter of its group, or from A when it starts one.
    /// </summary>
    private static IReadOnlyList<PlayerSpec> WithLetterSkips(IReadOnlyList<PlayerSpec> players)
    {
        PlayerSpec[] result = players.ToArray();
        // The last letter in the current group: an unlettered head resets it, and combined players
        // leave it alone.
        int lastNumber = 0;
        for (int i = 0; i < result.Length; i++)
        {
            PlayerSpec player = result[i];
            if (player.CombinedWithPrevious || player.SubNumber == 0)
            {
                if (!player.CombinedWithPrevious) lastNumber = 0;
                continue;
            }
            int skip = player.NumberWithPrevious ? player.SubNumber - lastNumber - 1 : player.SubNumber - 1;
            result[i] = player with { SkipLettersBefore = Math.Max(0, skip) };
            lastNumber = player.SubNumber;
        }
        return result;
    }

    /// <summary>Whether two players have the same designation, number and first instrument.</summary>
    private static bool IsSamePart(PlayerSpec first, PlayerSpec second) =>
        first.Designation == second.Designation && first.DisplayNumber == second.DisplayNumber
        && string.Equals(first.Instruments.FirstOrDefault()?.Text.Trim() ?? "",
                         second.Instruments.FirstOrDefault()?.Text.Trim() ?? "",
                         StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads one player's instruments, with an optional trailing overdub and
    /// the part designation words from <see cref="PartDesignationWords"/>.
    /// A bare designation stands for the player's own part; a designation
    /// followed by a number keys that number; a designation followed by a
    /// word names the instrument.
    /// </summary>
    private PlayerSpec ParsePlayer(string part, int previousPosition)
    {
        OverdubMarker? overdub = null;
        // Match.Empty never succeeds, so without an overdub word this branch is skipped.
        Match match = _overdubPattern?.Match(part) ?? Match.Empty;
        if (match.Success)
        {
            // A missing digit counts as 1. The matched text is kept as the marker's Text, and the
            // part is cut without trimming, so a space before the word stays on the instrument
            // text and Format can append Text back as it was read.
            int later = int.TryParse(match.Groups[1].Value, out int number) ? number : 1;
            overdub = new OverdubMarker(later, part[match.Index..]);
            part = part[..match.Index];
        }
        // An overdub keeps the previous player's position.
        int position = overdub != null ? Math.Max(1, previousPosition) : previousPosition + 1;
        PartDesignation designation = PartDesignation.None;
        int? displayNumber = null;
        // An empty piece, such as an overdub on its own or an empty side of '&', becomes a player
        // with no instruments.
        if (part.Length == 0)
            return new PlayerSpec(Array.Empty<InstrumentRef>(), overdub,
                PartDesignation.None, null, 0, false, 0);
        // The lambda sets designation and displayNumber as it runs, and ToArray forces that before
        // the return below reads them. When several instruments carry a designation, the last one
        // read wins.
        InstrumentRef[] instruments = part.Split(DoublingSeparator)
            .Select(text =>
            {
                (string name, int subNumber) = ReadNameSubNumber(text);
                if (_designations.TryRead(name, out PartDesignation found, out int? foundNumber, out string rest))
                {
                    if (rest.Length == 0) // "Pilot": a bare label for the player's own part
                    {
                        designation = found;
                        displayNumber = foundNumber;
                        return InstrumentRef.SectionDefault(position) with { SubNumber = subNumber };
                    }
                    if (int.TryParse(rest, out int hanging)) // "Alto2": keyed beside the part number
                    {
                        designation = found;
                        return new InstrumentRef(rest.Trim()) { SubNumber = subNumber };
                    }
                    // A word that doesn't end in a digit takes the designation's number.
                    string trimmed = rest.TrimEnd();
                    int ownNumber = foundNumber ?? 0;
                    // With foundNumber 2, rest "Horn" becomes "Horn2", while "Horn3" keeps its own
                    // digit; the digit test runs only when there is a number to add.
                    if (foundNumber.HasValue && !char.IsAsciiDigit(trimmed[^1])) rest = $"{rest}{ownNumber}";
                    return new InstrumentRef(rest, Designation: found) { SubNumber = subNumber };
                }
                return new InstrumentRef(name) { SubNumber = subNumber };
            })
            .ToArray();
        return new PlayerSpec(instruments, overdub, designation, displayNumber, 0, false, 0);
    }

    /// <summary>
    /// Splits a trailing sub-part letter off an instrument: "Cl1D" is Cl1 on
    /// part D.
    /// </summary>
    /// <remarks>The letter must follow a digit, so "Tsax" stays a word.</remarks>
    private static (string Name, int SubNumber) ReadNameSubNumber(string text)
    {
        // The lookbehind needs a digit right before the letter and only spaces after it, so "Cl1D"
        // splits but "Cl1" and "Tsax" don't.
        Match match = NameSubNumberPattern.Match(text);
        return match.Success
            ? (text[..match.Index], PlayerNumbering.FromLetter(match.Groups[1].Value[0]))
            : (text, 0);
    }

    private string FormatPlayer(PlayerSpec player, int position)
    {
        List<string> words = player.Instruments
            .Select(instrument =>
            {
                // Each instrument is written as its text and letter, with any designation word in
                // front followed by a space.
                string text = instrument.Text + NameSubNumberText(instrument.SubNumber);
                string? designation = _designations.Write(instrument.Designation);
                return designation != null ? designation + " " + text : text;
            })
            .ToList();
        string? label = _designations.Write(player.Designation);
        if (label != null)
        {
            label += player.DisplayNumber; // "Cue1": the designation keys its own number
            // The instrument numbered with this player's position is the slot a bare designation
            // was read into, so the label goes back there.
            int numbered = player.Instruments.ToList()
                .FindIndex(item => item.PartNumber == position);
            int section = player.SectionPartIndex;
            if (player.Instruments.Count == 0) words = new List<string> { label };
            // A bare designation takes the instrument's own spot, in place.
            else if (numbered >= 0) words[numbered] = label + NameSubNumberText(player.Instruments[numbered].SubNumber);
            // Otherwise the label leads the section's word, or the first word.
            else if (section >= 0) words[section] = label + " " + words[section];
            else words[0] = label + " " + words[0];
        }
        // The overdub text is appended unchanged, so any space before it comes from the last
        // instrument's text.
        return string.Join(DoublingSeparator, words) + player.Overdub?.Text;
    }

    /// <summary>An instrument's sub-number as its letter; nothing for one without one.</summary>
    private static string NameSubNumberText(int subNumber) =>
        subNumber > 0 ? PlayerNumbering.ToLetter(subNumber) : "";

    private static readonly Regex SubNumberPattern = new(@"@\s*([A-Za-z]?)\s*$");
    private static readonly Regex NameSubNumberPattern = new(@"(?<=\d)([A-Za-z])\s*$");
}
