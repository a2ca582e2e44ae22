/*
 * Reads a group of sections with one regular expression whose named groups n0, n1, … and d0, d1, …
 * hold each target's count and instruments, and writes it back by filling the same indices into a
 * template. Parse builds the regex through CompoundPatternSegment.BuildRegex. An empty result
 * tells the caller that the segment missed the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentationParsing.Tokenizing;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// A segment read with one regular expression, with the segment's targets in its capture groups
/// and written back through a format template.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>Count group <c>n0 … n(k)</c> — the section's players, by count. A count that is not
///         recognized makes the segment miss the text.</item>
///   <item>Doubling group <c>d0 … d(k)</c> — the section's instruments, through the segment's
///         <see cref="IDoublingStyle"/>.</item>
/// </list>
/// The template uses <c>{n0}</c>, <c>{n0?}</c> (left empty for a single player) and <c>{d0}</c>.
/// </remarks>
public sealed record RegexSegmentOptions(string Pattern, string FormatTemplate) : SegmentOptions;

public sealed class RegexSegment : ISegmentKind
{
    public SegmentKind Kind => SegmentKind.Regex;

    public IReadOnlyList<SectionAllocation> Parse(string text, ParsingSegmentDefinition segment, InstrumentationParsingContext context)
    {
        var options = Options(segment);

        var regex = CompoundPatternSegment.BuildRegex(options.Pattern, segment, context);
        var match = regex.Match(text);
        if (!match.Success)
            return [];

        // Groups are looked up by target index; a name not in the pattern yields an unsuccessful
        // group, not an error.
        var counts = segment.Targets.Select((_, i) => match.Groups[$"n{i}"]).ToArray();

        // A count group that matched something that is not a count means the text is some other
        // writing, so the segment misses.
        if (counts.Any(group => group.Success && group.Value.Length > 0 && !ShorthandCount.TryParse(group.Value, out _)))
            return [];

        var doublingStyle = context.DoublingStyleFor(segment);
        return segment.Targets.Select((target, i) =>
        {
            var doublingGroup = match.Groups[$"d{i}"];
            var doubling = doublingGroup.Success
                ? doublingStyle.Parse(doublingGroup.Value)
                : null;

            var count = counts[i];
            // Players come from the count group when it captured text, else from the number of
            // parsed players. Failing both, a count of 1 is used when the pattern literally
            // contains "(?<n0>" for that index, so "(?<n0>\d*)" matching nothing means one player.
            var players =
                count.Success && count.Value.Length > 0 ? ShorthandCount.Read(count.Value)!.Value
                : doubling is { Count: > 0 } ? doubling.Count
                // With neither a count nor instruments, a section whose count group is in the
                // pattern has one player.
                : options.Pattern.Contains($"(?<n{i}>", StringComparison.Ordinal) ? 1 : 0;

            return new SectionAllocation(target, players, doubling);
        }).ToArray();
    }

    public IReadOnlyList<SectionAllocation> ParseMissing(ParsingSegmentDefinition segment, InstrumentationParsingContext context)
        => segment.Targets.Select(t => new SectionAllocation(t, 0, null)).ToArray();

    public string? Format(ParsingSegmentDefinition segment, IReadOnlyDictionary<Guid, SectionAllocation> allocations, InstrumentationParsingContext context)
    {
        var doublingStyle = context.DoublingStyleFor(segment);
        var values = segment.Targets.Select(t => allocations.GetValueOrDefault(t)).ToArray();

        // When every target is absent or zero, the segment writes nothing.
        if (values.All(a => (a?.PlayerCount ?? 0) == 0)) return null;

        var template = Options(segment).FormatTemplate;

        for (var i = 0; i < values.Length; i++)
        {
            var playerCount = values[i]?.PlayerCount ?? 0;
            var doublings = values[i]?.Players is { } players ? doublingStyle.Format(players) : "";

            // A count of 1 empties {n0?} while {n0} still writes "1"; a count of 3 writes "3" in
            // both. Absent players leave {d0} empty, and placeholders for indices past the targets
            // stay in the text.
            template = template
                .Replace($"{{n{i}?}}", playerCount == 1 ? "" : playerCount.ToString())
                .Replace($"{{n{i}}}", playerCount.ToString())
                .Replace($"{{d{i}}}", doublings);
        }

        return template;
    }

    /// <summary>
    /// Any other options type throws InvalidOperationException on first use.
    /// </summary>
    private static RegexSegmentOptions Options(ParsingSegmentDefinition segment)
        => segment.Options as RegexSegmentOptions
           ?? throw new System.InvalidOperationException("A regex segment needs RegexSegmentOptions.");
}
