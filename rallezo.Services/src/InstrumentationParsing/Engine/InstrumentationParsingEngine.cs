/*
 * Turns free text into section allocations and back. Read cuts a trailing partial separator,
 * shields "@A-B" ranges, splits at primary separators, and lets positional and then keyword
 * segments claim groups, each parsed by the ISegmentKind registered for its kind. Parse gathers
 * those results in scheme order and joins the unclaimed groups into one extra-segment parse.
 * Explain reports the same reading group by group. Format goes the other way, from allocations to
 * text. The only shared state is the read-only kind map, and KindOf throws for any kind missing
 * from it.
 */
using System.Text.RegularExpressions;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentationParsing.Segments;
using rallezo.Services.InstrumentationParsing.Tokenizing;

namespace rallezo.Services.InstrumentationParsing.Engine;

public sealed partial class InstrumentationParsingEngine : IInstrumentationParsingEngine
{
    private const char ShieldedRangeDash = '‐';

    private readonly IReadOnlyDictionary<SegmentKind, ISegmentKind> _kinds;

    public InstrumentationParsingEngine(IEnumerable<ISegmentKind> kinds)
    {
        // Two kinds with the same Kind make ToDictionary throw an ArgumentException.
        _kinds = kinds.ToDictionary(k => k.Kind);
    }

    /// <summary>
    /// These seven kinds are all that is registered, so a scheme that uses any other SegmentKind
    /// fails in KindOf.
    /// </summary>
    public static InstrumentationParsingEngine CreateDefault() => new(
    [
        new CountVectorSegment(),
        new InstrumentListSegment(),
        new CountedKeywordSegment(),
        new CompoundPatternSegment(),
        new StringsVectorSegment(),
        new RegexSegment(),
        new DigitVectorSegment()]);

    public Instrumentation Parse(string text, InstrumentationParsingContext context)
    {
        if (string.IsNullOrWhiteSpace(text)) return Instrumentation.Empty;
        (IReadOnlyList<string> groups, var claimedBy, var results) = Read(text, context);

        // Output follows the scheme's segment order, not the order of the text. A positional
        // segment that claimed nothing has no entry and is skipped. The extra segment's sections
        // always come last, and ParseMissing produces them when every group was claimed.
        var sections = context.Scheme.Segments
            .Where(results.ContainsKey)
            .SelectMany(s => results[s])
            .Concat(ParseUnread(groups.Where((_, i) => claimedBy[i] is null), context))
            .ToArray();
        return new Instrumentation(null, sections);
    }

    /// <summary>
    /// Unlike Parse, each unclaimed group is parsed alone as the extra segment instead of being
    /// joined. A keyword segment that is absent from the text gets no ReadGroup, and groups that
    /// are blank after trimming are dropped.
    /// </summary>
    public IReadOnlyList<ReadGroup> Explain(string text, InstrumentationParsingContext context)
    {
        if (string.IsNullOrWhiteSpace(text)) return [];
        var (groups, claimedBy, results) = Read(text, context);
        return groups.Select((group, i) =>
        {
            var claim = claimedBy[i];
            return claim is not null
                ? new ReadGroup(group.Trim(), claim, results[claim])
                : new ReadGroup(group.Trim(), null, ParseUnread([group], context));
        }).Where(g => g.Text.Length > 0).ToArray();
    }

    // One reading pass: split at every primary separator, then let the configured
    // segments claim their groups (positional first, then keyword scan) and let
    // any keyword segment that found no keyword anywhere decide how its absence reads.
    private (IReadOnlyList<string> Groups, ParsingSegmentDefinition?[] ClaimedBy,
        Dictionary<ParsingSegmentDefinition, IReadOnlyList<SectionAllocation>> Results) Read(
        string text, InstrumentationParsingContext context)
    {
        var scheme = context.Scheme;
        text = WithoutPartialSeparator(text, scheme.PrimarySeparators);
        // Shield sub-number ranges ("@A-B") before splitting: such a dash is a
        // join, never a separation.
        text = SubNumberRangeInText.Replace(text, m => $"@{m.Groups[1].Value}{ShieldedRangeDash}{m.Groups[2].Value}");
        var groups = context.Tokenizer.Split(text, [.. scheme.PrimarySeparators], true);

        // Slots run parallel to groups, and null marks a group that is still free.
        var claimedBy = new ParsingSegmentDefinition?[groups.Count];
        // Keys are segment instances, so two definitions that compare equal still get separate
        // entries.
        var results = new Dictionary<ParsingSegmentDefinition, IReadOnlyList<SectionAllocation>>(
            ReferenceEqualityComparer.Instance);

        // Positional segments claim their group, unless it is still free or
        // holds the keyword of any keyword segment.
        var keywordSegments = scheme.Segments.Where(s => s.Locator.Kind == LocatorKind.Keyword).ToArray();
        foreach (var segment in scheme.Segments.Where(s => s.Locator.Kind == LocatorKind.Positional))
        {
            int index = segment.Locator.GroupIndex;
            // When two positional segments name the same index, the earlier one in the scheme
            // wins.
            if (index >= groups.Count || claimedBy[index] is not null) continue;
            if (keywordSegments.Any(keyword => context.FindKeyword(groups[index].Text, keyword) is not null)) continue;
            claimedBy[index] = segment;
            results[segment] = ParseGroup(groups[index].Text, segment, context);
        }

        // Keyword segments take the first unclaimed group that holds their keyword.
        foreach (var segment in scheme.Segments.Where(s => s.Locator.Kind == LocatorKind.Keyword))
        {
            // The -1 default marks "not found". Segments run in scheme order, so a group that
            // holds two keywords goes to the earlier segment, and the later one keeps searching
            // past it.
            int index = Enumerable.Range(0, groups.Count).FirstOrDefault(
                i => claimedBy[i] is null && context.FindKeyword(groups[i].Text, segment) is not null, -1);
            if (index >= 0)
            {
                claimedBy[index] = segment;
                results[segment] = ParseGroup(groups[index].Text, segment, context);
                continue;
            }

            // This segment is not in the text: the kind decides whether absence
            // still says something.
            results[segment] = KindOf(segment).ParseMissing(segment, context);
        }

        return ([.. groups.Select(g => g.Text)], claimedBy, results);
    }

    // Groups no segment claimed go to the extra segment, joined with the first
    // tertiary separator.
    private IReadOnlyList<SectionAllocation> ParseUnread(IEnumerable<string> groups, InstrumentationParsingContext context)
    {
        var extra = context.ExtraSegment;
        if (extra is null) return [];
        // Unclaimed " x ", "" and "y" with tertiary separator "," become "x,y". When nothing is
        // left, the kind's ParseMissing answers instead.
        var parts = groups.Select(g => g.Trim()).Where(g => g.Length > 0).ToArray();
        if (parts.Length == 0) return KindOf(extra).ParseMissing(extra, context);
        var separator = context.Scheme.TertiarySeparators.FirstOrDefault() ?? ".";
        return KindOf(extra).Parse(string.Join(separator, parts), extra, context);
    }

    public string Format(Instrumentation instrumentation, InstrumentationParsingContext context)
    {
        // When two allocations share a SectionId, the later one overwrites the earlier.
        var allocations = new Dictionary<Guid, SectionAllocation>();
        foreach (var allocation in instrumentation.Sections) allocations[allocation.SectionId] = allocation;

        // A segment whose text comes back null is left out, and the rest keep scheme order.
        var parts = context.Scheme.Segments
            .Select(segment => (Segment: segment, Text: FormatSegment(segment, allocations, context)))
            .Where(p => p.Text is not null)
            .ToList();

        var extra = context.ExtraSegment;
        if (extra is not null && KindOf(extra).Format(extra, allocations, context) is { } extraText)
        {
            // The extra segment goes before the keyword-located strings vector, else last.
            int at = parts.FindIndex(p => p.Segment.Kind == SegmentKind.StringsVector && p.Segment.Locator.Kind == LocatorKind.Keyword);
            // With parts [count, list, keyword strings vector], the extra text goes in at index 2.
            // Without such a part it goes at the end.
            parts.Insert(at >= 0 ? at : parts.Count, (extra, extraText));
        }

        // Output always uses the single PrimarySeparator, even when several are accepted when
        // reading.
        return string.Join(context.Scheme.PrimarySeparator, parts.Select(p => p.Text));
    }

    private string? FormatSegment(
        ParsingSegmentDefinition segment, IReadOnlyDictionary<Guid, SectionAllocation> allocations, InstrumentationParsingContext context) =>
        KindOf(segment).Format(segment, allocations, context);

    private IReadOnlyList<SectionAllocation> ParseGroup(
        string text, ParsingSegmentDefinition segment, InstrumentationParsingContext context)
    {
        // Only CountedKeyword and CompoundPattern get range handling. Other kinds receive the text
        // with any shielded dash still in it.
        if (!CountOnlyKinds.Contains(segment.Kind)) return KindOf(segment).Parse(text, segment, context);

        // A trailing sub-number range ("@A‐B") is cut off before the kind parse
        // and applies to the last entry that has players.
        var match = SubNumberRangePattern.Match(text);
        var sections = KindOf(segment).Parse(match.Success ? text[..match.Index] : text, segment, context).ToArray();

        int lastIndex = Array.FindLastIndex(sections, a => a.PlayerCount > 0);
        // With no entry that has players, the range is dropped and the sections come back
        // unchanged.
        if (lastIndex < 0) return sections;
        int displayed = sections[lastIndex].PlayerCount;

        int? players = 0;  // 0: not a sub-number entry (plain PlayerCount)
        if (match.Success)
        {
            // Suppose the letters map to 1 and 4 and the last entry shows 4 players:
            // SubNumberRange becomes 4. A mapping to 2 and 4, or a display of 1 player, gives
            // null.
            int first = PlayerNumbering.FromLetter(match.Groups[1].Value[0]);
            int last = PlayerNumbering.FromLetter(match.Groups[2].Value[0]);
            // Only a range from the first player to the displayed count is kept.
            players = first == 1 && last == displayed && displayed > 1 ? displayed : null;
        }
        // The `with` expression builds a new value, and it must be stored back into the array to
        // take effect.
        sections[lastIndex] = sections[lastIndex] with { SubNumberRange = players };
        return sections;
    }

    // A trailing prefix of a primary separator is not part of the data: it is
    // cut off, repeatedly.
    private static string WithoutPartialSeparator(string text, IReadOnlyList<string> separators)
    {
        // On "a; b;;" with separator "; ", the first pass cuts one ";", the second pass cuts the
        // other, and the third pass finds nothing. A full separator at the end is never cut,
        // because n stays below its length.
        bool cut;
        do
        {
            cut = false;
            foreach (var separator in separators)
            {
                // Longer prefixes are tried first, and after any cut the scan starts again from
                // the first separator.
                for (int n = separator.Length - 1; n > 0; n--)
                {
                    if (!text.EndsWith(separator[..n], StringComparison.Ordinal)) continue;
                    text = text[..^n];
                    cut = true;
                    break;
                }
                if (cut) break;
            }
        } while (cut && text.Length > 0);
        return text;
    }

    /// <summary>
    /// Throws InvalidOperationException when no kind was registered for the segment's kind.
    /// </summary>
    private ISegmentKind KindOf(ParsingSegmentDefinition segment) =>
        _kinds.TryGetValue(segment.Kind, out var kind)
            ? kind
            : throw new InvalidOperationException($"No segment kind registered for {segment.Kind}.");

    // "@A-B" in the raw text; after shielding its dash is ShieldedRangeDash.
    private static readonly Regex SubNumberRangeInText = new(@"@([A-Za-z])-([A-Za-z])");
    /// <summary>
    /// Allows whitespace around the letters and the dash. Only ASCII letters count.
    /// </summary>
    private static readonly Regex SubNumberRangePattern =
        new(@$"@\s*([A-Za-z])\s*{ShieldedRangeDash}\s*([A-Za-z])\s*$");

    /// <summary>
    /// Kinds whose ParseGroup call goes through the trailing sub-number range step.
    /// </summary>
    private static readonly HashSet<SegmentKind> CountOnlyKinds = [SegmentKind.CountedKeyword, SegmentKind.CompoundPattern];
}
