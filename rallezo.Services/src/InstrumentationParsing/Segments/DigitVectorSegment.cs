/*
 * Converts between a separator-delimited shorthand and per-section player allocations for one
 * segment. Parse splits the text on the scheme's tertiary separators, sends digit columns and word
 * tokens into a PartCounts tally keyed by slot, and then turns that tally into one allocation per
 * target section. Format works the other way. It tallies the allocations into a PartCounts, writes
 * one digit per slot for each group, and moves counts that do not fit into word tokens. Both
 * directions take their column layout and extra slots from the segment's options and look up slot
 * words in the context vocabulary.
 */
using System.Text.RegularExpressions;
using rallezo.Services.InstrumentationParsing.Tokenizing;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// A positional run of digit groups - each group is a column of a sheet, and a column's digit is a
/// player count on a part. Extra shorthand tokens (a word plus optional count, like
/// <c>1Viola</c>) attach to any column regardless of position.
/// </summary>
public sealed class DigitVectorSegment : ISegmentKind
{
    public SegmentKind Kind => SegmentKind.DigitVector;

    public IReadOnlyList<SectionAllocation> Parse(
        string text, ParsingSegmentDefinition segment, InstrumentationParsingContext context)
    {
        var options = OptionsOf(segment);
        var parts = new PartCounts();
        var position = 0;

        // Digit tokens are placed by how many digit tokens came before them, so word tokens
        // between columns do not shift the column that a later digit group lands on.
        foreach (var piece in context.Tokenizer.Split(text, context.Scheme.TertiarySeparators!.ToArray()))
        {
            var token = piece.Text.Trim();
            if (token.Length == 0)
                continue;

            if (token.All(char.IsAsciiDigit))
            {
                // Groups past the configured layout still advance the position but add nothing.
                // Digits past a group's slot count are dropped, so "1234" read against two slots
                // gives only 1 and 2.
                if (position < options.Groups.Count)
                {
                    var layout = options.Groups[position];
                    for (var i = 0; i < Math.Min(token.Length, layout.Count); i++)
                        parts.AddRead(layout[i], token[i] - '0');
                }
                position++;
                continue;
            }

            // A word without a count stands for one player.
            if (ExtraPattern.Match(token) is { Success: true } extra
                && FindSlot(extra.Groups["word"].Value.Trim(), options, context) is { } extraPart
                && (extra.Groups["count"].Value is { Length: > 0 } countText
                    ? ShorthandCount.Read(countText)
                    : 1) is { } count)
            {
                // A token counts only when the pattern matches, its word names a known slot and
                // the count text reads to a value; otherwise it is skipped. For example, "3 Viola"
                // adds 3 to the first slot whose words include Viola, ignoring case.
                parts.AddRead(extraPart, count);
            }
        }

        // Every target section gets an allocation, even one that no token touched, and such a
        // section comes back with zero players.
        return segment.Targets.Select(sectionId => Allocation(sectionId, parts, context)).ToArray();
    }

    /// <summary>
    /// Used when the segment is absent: each target reads as zero players, with no player list and
    /// no range.
    /// </summary>
    public IReadOnlyList<SectionAllocation> ParseMissing(
        ParsingSegmentDefinition segment, InstrumentationParsingContext context)
        => segment.Targets
            .Select(t => new SectionAllocation(t, 0, Array.Empty<PlayerSpec>(), SubNumberRange: null))
            .ToArray();

    public string Format(
        ParsingSegmentDefinition segment,
        IReadOnlyDictionary<Guid, SectionAllocation> allocations,
        InstrumentationParsingContext context)
    {
        var options = OptionsOf(segment);
        var parts = new PartCounts();

        // Seed from the allocations: players without a listed spec and section-default players
        // count on the section's plain slot, players with an instrument on that instrument's slot.
        foreach (var sectionId in segment.Targets)
        {
            var allocation = allocations.GetValueOrDefault(sectionId);
            if (allocation == null || allocation.PlayerCount <= 0)
                continue;

            var players = allocation.Players ?? Array.Empty<PlayerSpec>();
            // Players beyond the listed specs go to the plain slot. A section of 4 with one listed
            // player holding an instrument puts 3 on the plain slot and 1 on that instrument's
            // slot. A listed player whose first instrument has no id and is not the section
            // default is not tallied.
            parts.Add(new DigitSlot(sectionId), Math.Max(0, allocation.PlayerCount - players.Count));
            foreach (var player in players)
            {
                if (player.Instruments.Count == 0 || player.Instruments[0].IsSectionDefault)
                    parts.Add(new DigitSlot(sectionId), 1);
                else if (player.Instruments[0].InstrumentId is { } instrumentId)
                    parts.Add(new DigitSlot(sectionId, instrumentId), 1);
            }
        }

        // A count over nine does not fit one digit: its column writes 0 and the count moves to
        // its own extra token.
        var extras = new List<string>();
        var counts = options.Groups
            .Select(slots => string.Concat(slots.Select(slot =>
            {
                var count = parts.Of(slot);
                if (count <= 9)
                    return count.ToString();
                extras.Add(ExtraText(slot, count, context));
                return "0";
            })))
            .ToList();
        // Trailing all-zero groups are dropped, but one group always stays. With groups [A,B] and
        // [C] and only A=2, the text is "20", and an all-zero reading still writes "00".
        while (counts.Count > 1 && counts[counts.Count - 1].All(c => c == '0'))
            counts.RemoveAt(counts.Count - 1);

        // Extra slots follow any overflow tokens from the digit groups, in the order the options
        // list them, and are written only when their tally is above zero.
        extras.AddRange((options.Extras ?? [])
            .Where(slot => parts.Of(slot) > 0)
            .Select(slot => ExtraText(slot, parts.Of(slot), context)));

        // Falls back to a dot when the scheme lists no tertiary separator.
        var separator = context.Scheme.TertiarySeparators!.FirstOrDefault() ?? ".";
        return string.Join(separator, counts.Concat(extras));
    }

    // Segments without digit-vector options read as an empty vector, which offers no digit slots.
    private static DigitVectorOptions OptionsOf(ParsingSegmentDefinition segment)
        => segment.Options as DigitVectorOptions ?? new DigitVectorOptions(Array.Empty<IReadOnlyList<DigitSlot>>(), null);

    /// <summary>
    /// Digit slots are searched group by group and then the extra slots, and the first slot whose
    /// vocabulary holds the word wins. If nothing matches the result is null, and the token is
    /// skipped.
    /// </summary>
    private static DigitSlot? FindSlot(string word, DigitVectorOptions options,
        InstrumentationParsingContext context)
        => options.Groups.SelectMany(group => group)
            .Concat(options.Extras ?? [])
            .FirstOrDefault(slot => context.Vocabulary.WordsFor(slot).Contains(word, StringComparer.OrdinalIgnoreCase));

    private static string ExtraText(DigitSlot slot, int count, InstrumentationParsingContext context)
    {
        var word = context.Vocabulary.WordsFor(slot).FirstOrDefault() ?? "?";
        // A count of one writes the bare word, which matches the read side, where a word with no
        // count reads as one. A slot with no vocabulary word writes "?".
        return (count > 1 ? count.ToString() : "") + word;
    }

    private static SectionAllocation Allocation(Guid sectionId, PartCounts parts,
        InstrumentationParsingContext context)
    {
        // Slots come in the order they were first tallied, and that order sets the order of the
        // players built below.
        var slots = parts.Slots.Where(s => s.SectionId == sectionId).ToArray();
        var playerCount = slots.Sum(parts.Of);

        // Counts alone are the minimal writing: the tail defaults in any section.
        if (slots.All(s => s.InstrumentId == null))
            return new SectionAllocation(sectionId, playerCount, Array.Empty<PlayerSpec>());

        // Once any slot names an instrument, the full list is written. For example, plain count 2
        // and one instrument slot of 1 give section-default players 1 and 2, then the bare
        // abbreviation, with a player count of 3.
        var players = new List<PlayerSpec>();
        var defaultNumber = 0;
        foreach (var slot in slots)
        {
            var count = parts.Of(slot);
            if (slot.InstrumentId is not { } instrumentId)
            {
                for (var i = 0; i < count; i++)
                    players.Add(new PlayerSpec([InstrumentRef.SectionDefault(++defaultNumber)]));
                continue;
            }

            var word = context.Vocabulary.WordsFor(slot).FirstOrDefault() ?? "";
            var reference = InstrumentRef.Abbreviation(word, instrumentId);
            for (var i = 1; i <= count; i++)

                // A lone player prints bare; a group numbers 1..n so the reading stays exact.
                players.Add(new PlayerSpec([count > 1 ? reference.WithNumber(i) : reference]));
        }

        return new SectionAllocation(sectionId, playerCount, players);
    }

    /// <summary>
    /// Matches an optional leading digit run, optional whitespace, and then a word that must start
    /// with a non-digit. For "Viola" the count group is empty.
    /// </summary>
    private static readonly Regex ExtraPattern = new("^(?<count>[0-9]*)\\s*(?<word>[^0-9].*)$");

    /// <summary>Per-part player counts. Read caps the parse so junk columns cannot run away.</summary>
    private sealed class PartCounts
    {
        private readonly Dictionary<DigitSlot, int> _counts = new();
        private readonly List<DigitSlot> _order = new();

        public IEnumerable<DigitSlot> Slots => _order;
        public int Of(DigitSlot slot) => _counts.GetValueOrDefault(slot);

        public void AddRead(DigitSlot slot, int count)
        {
            // The section's whole tally, this count included, must stay at or below 999. A read
            // that would pass that limit is dropped whole rather than clipped, so 995 plus 5 adds
            // nothing.
            if (_counts.Where(c => c.Key.SectionId == slot.SectionId).Sum(c => c.Value) + count <= ShorthandCount.Max)
                Add(slot, count);
        }

        /// <summary>
        /// Zero and negative counts are ignored, so a slot enters the order only once it gets a
        /// positive tally.
        /// </summary>
        public void Add(DigitSlot slot, int count)
        {
            if (count <= 0)
                return;
            if (!_counts.ContainsKey(slot))
                _order.Add(slot);
            _counts[slot] = Of(slot) + count;
        }
    }
}
