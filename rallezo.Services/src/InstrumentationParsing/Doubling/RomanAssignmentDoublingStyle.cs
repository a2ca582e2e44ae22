/*
 * Reads and writes assignment-style doubling text, turning it into per-player instrument lists and
 * back, with players written as Roman numerals. Parse splits the text into entries. It collects
 * bare player numbers as pending targets until an entry with "=" assigns slash-separated
 * abbreviations to them. If the text has no "=" at all, it hands the text to the Daniels slash
 * syntax instead. Format does the reverse and merges players whose doubling text is identical into
 * one group. TryParsePlayerNumber serves both the bare entries and the left-hand sides, and
 * accepts Arabic numbers or canonical Roman numbers from 1 to 99.
 */
using System.Runtime.InteropServices;
using rallezo.Infrastructure.Conversion;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Doubling;

/// <summary>
/// Assignment-oriented syntax for schemes where the first field names the player/part
/// being doubled: players are single numbers separated by commas, and each player's
/// doublings follow <c>=</c> as instrument abbreviations separated by <c>/</c>
/// (e.g. <c>1=vn2, 2,3=vn1/ca</c>). Players are shown as Roman numerals.
/// </summary>
public sealed class RomanAssignmentDoublingStyle : IDoublingStyle
{
    /// <summary>
    /// Upper bound for player numbers in both Arabic and Roman form; a number outside 1..99 is not
    /// a player number, so a bare entry such as "100" is treated as doubling text instead.
    /// </summary>
    private const int MaxPlayers = 99;

    /// <summary>
    /// Commas and semicolons both end an entry, so "1=vn2; 2=ca" and "1=vn2, 2=ca" parse the same.
    /// </summary>
    private static readonly char[] EntrySeparators = [',', ';'];
    /// <summary>
    /// One shared instance, used whenever the text contains no "=".
    /// </summary>
    private static readonly DanielsSlashDoublingStyle DanielsFallback = new();

    public string PreferredLeftBracket => "(";

    public string PreferredRightBracket => ")";

    public IReadOnlyList<PlayerSpec> Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return [];

        // Without "=" there is no assignment, so the Daniels "/" syntax applies.
        if (!text.Contains('='))
            return DanielsFallback.Parse(text);

        // Keyed and sorted by player number; the largest key later decides how many players are
        // returned.
        var doublings = new SortedDictionary<int, List<InstrumentRef>>();
        // Player numbers seen since the last assignment; each "=" entry consumes and clears them,
        // and numbers left pending at the end of the text get nothing.
        var pending = new List<int>();

        // Track which players the most recent assignment targeted, so a following entry
        // that is not a player number adds further doublings to them.
        var lastAssignmentTargets = new List<int>();

        // Empty entries, such as those from ",," or a trailing comma, are removed before the loop.
        var entries = text.Split(EntrySeparators)
            .Select(e => e.Trim())
            .Where(e => e.Length > 0);

        foreach (var entry in entries)
        {
            var equals = entry.IndexOf('=');
            if (equals < 0)
            {
                // In "2,3=vn1/ca" the entry "2" waits here and "3=vn1/ca" then targets [2,3]; an
                // entry that is not a number continues the previous assignment, so "1=vn2, ob"
                // gives player 1 both vn2 and ob, and such an entry is ignored if no assignment
                // came before it.
                if (TryParsePlayerNumber(entry, out var player))
                    pending.Add(player);
                else if (lastAssignmentTargets.Count > 0)
                    AddDoublings(doublings, lastAssignmentTargets, entry);

                continue;
            }

            var left = entry[..equals].Trim();
            // The pending list is copied before it is cleared, because this copy is kept
            // afterwards as lastAssignmentTargets.
            var targets = new List<int>(pending);
            pending.Clear();

            if (left.Length == 0)
            {
                // In "2,=ca" the assignment goes to player 2 only; player 1 is the default only
                // when no numbers are pending.
                if (targets.Count == 0)
                    targets.Add(1); // a bare "=" assigns to player 1
            }
            else if (TryParsePlayerNumber(left, out var leftPlayer))
            {
                targets.Add(leftPlayer);
            }
            else
            {
                // Not a player number: skip this assignment together with its pending players.
                lastAssignmentTargets = [];
                // The pending players were already cleared above, so they receive no doublings.
                continue;
            }

            // A right side with no abbreviations, as in "4=", still creates an empty list for
            // player 4, so that player counts toward the maximum.
            AddDoublings(doublings, targets, entry[(equals + 1)..]);
            lastAssignmentTargets = targets;
        }

        // Reached when no assignment had a valid target, for example when the text holds only
        // pending numbers.
        if (doublings.Count == 0)
            return [];

        // Every player up to the highest assigned one starts with its section default,
        // followed by its doublings.
        return Enumerable.Range(1, doublings.Keys.Max())
            .Select(number =>
            {
                // Players up to the maximum who were never assigned get only their section
                // default, so "3=ca" yields three players and only player 3 doubles.
                var section = InstrumentRef.SectionDefault(number);
                var additional = doublings.GetValueOrDefault(number) ?? [];
                var instruments = new InstrumentRef[1 + additional.Count];
                instruments[0] = section;
                // Copies the list's elements into the array after the section default without
                // going through an enumerator; the list is not modified while the copy runs.
                var span = CollectionsMarshal.AsSpan(additional);
                span.CopyTo(instruments.AsSpan(1..));
                return new PlayerSpec(instruments);
            })
            .ToArray();
    }

    /// <summary>The players Parse gives, so "3=ca" counts 3.</summary>
    public int CountPlayers(string text) => Parse(text).Count;

    public string Format(IReadOnlyList<PlayerSpec> players)
    {
        // Group players that carry the exact same doubling set onto one line, keyed off the
        // text (abbreviations, slash-joined, in order). Part designations and overdubs aren't
        // representable by this syntax, so they're dropped.
        var lines = new List<(int Player, string Text)>();
        for (var i = 0; i < players.Count; i++)
        {
            var number = i + 1;
            var instruments = players[i].Instruments;
            // The first instrument is dropped only when its PartNumber equals the player's 1-based
            // position, which marks it as the player's own part; otherwise every instrument is
            // written as a doubling.
            var doublings = instruments.Count > 0 && instruments[0].PartNumber == number
                ? instruments.Skip(1)
                : instruments;

            var text = string.Join("/",
                doublings.Select(d => d.Text.Trim()).Where(t => t.Length > 0));

            // Players with no doubling text are left out of the output entirely.
            if (text.Length > 0)
                lines.Add((number, text));
        }

        // Groups are ordered by their lowest player, so players 1 and 3 with "ca" and player 2
        // with "vn1" render as "I,III=ca,II=vn1", and Parse reads that string back the same way.
        var grouped = lines
            .GroupBy(p => p.Text, StringComparer.Ordinal)
            .OrderBy(g => g.First().Player);

        IEnumerable<string> renderedGroups = grouped.Select(g =>
            string.Join(",", g.Select(p => Roman.ToRoman(p.Player))) + "=" + g.Key);

        return string.Join(",", renderedGroups);
    }

    private static void AddDoublings(
        SortedDictionary<int, List<InstrumentRef>> doublings,
        IEnumerable<int> players,
        string text)
    {
        // Empty pieces from "//" or a trailing "/" are dropped; if nothing remains, the targets
        // still get (empty) lists.
        var abbreviations = text.Split('/')
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .ToArray();

        foreach (var player in players)
        {
            // Lists accumulate, so a player named in two assignments keeps both sets in order,
            // duplicates included.
            if (!doublings.TryGetValue(player, out var list))
            {
                list = [];
                doublings[player] = list;
            }

            list.AddRange(abbreviations.Select(t => InstrumentRef.Abbreviation(t)));
        }
    }

    // Accepts both Arabic ("12") and Roman ("XII") player numbers, but only canonical Roman
    // forms are valid for parsing: the grouped format writes Roman numerals, so sequences like
    // "VIIII" or "IIV" are not genuine input and are rejected here.
    private static bool TryParsePlayerNumber(string text, out int number)
    {
        // An Arabic number out of range returns false at once, without trying the Roman form.
        if (int.TryParse(text, out number))
            return number is >= 1 and <= MaxPlayers;

        // A string only counts if it parses and also matches ToRoman's output for that value (case
        // ignored, so "xii" passes); a form that parses to a different canonical spelling is
        // rejected.
        if (Roman.TryParseRoman(text, out number) &&
            number is >= 1 and <= MaxPlayers &&
            string.Equals(Roman.ToRoman(number), text, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }
}
