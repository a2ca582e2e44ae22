/*
 * Reads one section's instrument list and writes it back as text. Parse tries the none text first,
 * then ParseCount, and only when both miss does it peel leading lead words off for the lead
 * section and hand the rest to the segment's doubling style. Every result has the main target
 * first, plus an allocation for the lead section whenever one is configured. Format reverses this:
 * it writes a count with no listed players as a number, and otherwise writes lead words followed
 * by the doubling text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.InstrumentationParsing.Segments;

/// <summary>
/// An optionally-elided list of instruments for one section. Three shapes, tried in this order:
///
/// <list type="bullet">
///   <item>
///     <b>Missing</b> — the whole segment equals <see cref="InstrumentListOptions.NoneText"/>.
///     Returns a zero for the section, and (via <see cref="ParseMissing"/>) one for the lead
///     section too.
///   </item>
///   <item>
///     <b>Count</b> — a bare number with an optional suffix and optional lead words before a
///     <c>+</c>. Returns a count, and no players, so the instruments can be filled in by hand
///     afterwards.
///   </item>
///   <item>
///     <b>Named</b> — a list of instruments. Leading pieces that are lead words count for the
///     lead section; the rest is handed to <see cref="IDoublingStyle"/>.
///   </item>
/// </list>
/// </summary>
public sealed class InstrumentListSegment : ISegmentKind
{
    public SegmentKind Kind => SegmentKind.InstrumentList;

    public IReadOnlyList<SectionAllocation> Parse(string text, ParsingSegmentDefinition segment, InstrumentationParsingContext context)
    {
        var options = segment.Options as InstrumentListOptions;
        var separators = context.Scheme.TertiarySeparators.ToArray();
        var noneText = options?.NoneText;

        // Missing: the whole segment is the none text.
        if (noneText is not null && string.Equals(text.Trim(), noneText, StringComparison.OrdinalIgnoreCase))
            return ParseMissing(segment, context);

        // Count: a number, optionally with lead words before a "+". When it does not fit, the
        // segment is read as a named list.
        if (options is { CountSuffix: not null } && ParseCount(text, options, segment, separators) is { } counted)
            return counted;

        // Named: leading lead words, then the list itself.
        var words = context.Tokenizer.Split(text, separators, lenientSpacing: false).Select(p => p.Text).ToList();

        // Only an unbroken run of leading pieces is counted, compared trimmed and ignoring case;
        // the first non-lead piece stops the count, so a lead word later in the list is read as an
        // instrument.
        var leadCount = 0;
        if (options?.LeadSectionId is not null && options.LeadWords is { } leadWords)
        {
            // With no lead section there is nothing to fill a lead into, so the words are kept as
            // doublings.
            while (leadCount < words.Count && leadWords.Contains(words[leadCount].Trim(), StringComparer.OrdinalIgnoreCase))
                leadCount++;
        }

        // Without the lead words, the remaining pieces are rejoined with the first tertiary
        // separator, or "." when the scheme has none. When there were no lead words, the original
        // text passes through unchanged.
        var doubling = leadCount == 0
            ? text
            : string.Join(context.Scheme.TertiarySeparators.FirstOrDefault() ?? ".", words.Skip(leadCount));

        // Every piece but "_" counts, once per part joined with "&". A segment made only of lead
        // words has no body.
        var bodyCount = leadCount > 0 && leadCount == words.Count
            ? 0
            : context.Tokenizer.Split(doubling, separators, lenientSpacing: false)
                     .Where(piece => piece.Text.Trim() != "_")
                     .Sum(piece => piece.Text.Split('&').Length);

        var main = segment.Targets[0];
        // The count comes from the pieces, not from the doubling style. With "." as a separator,
        // "fl.ob&ca._" gives 1 + 2 + 0 = 3. When only lead words (or "_") remain, nothing is
        // parsed and the main section gets an empty list.
        var mainPlayers = bodyCount == 0 && leadCount > 0
            ? (IReadOnlyList<PlayerSpec>)[]
            : context.DoublingStyleFor(segment).Parse(doubling);
        var mainAllocation = new SectionAllocation(main, bodyCount, mainPlayers);

        // The lead allocation is returned even when no lead words came first, with zero, so the
        // lead section always gets a value.
        return options?.LeadSectionId is { } lead
            ? [mainAllocation, new SectionAllocation(lead, leadCount, [])]
            : [mainAllocation];
    }

    /// <summary>
    /// A bare count, with an optional suffix and optional lead words before a <c>+</c>.
    /// Returns null when the text is not a count at all, or when the words before the <c>+</c>
    /// are not all lead words.
    /// </summary>
    private static IReadOnlyList<SectionAllocation>? ParseCount(
        string text, InstrumentListOptions options, ParsingSegmentDefinition segment, string[] separators)
    {
        // The whole text must match: optional lead text before a "+", then digits, then optionally
        // the escaped count suffix, ignoring case. With suffix "x", the texts "3", "3x" and "A +
        // 3x" match; "3 fl" fails and falls through to the named shape.
        var quantified = System.Text.RegularExpressions.Regex.Match(
            text,
            @"^\s*(?:(?<leads>.+?)\s*\+\s*)?(?<n>\d+)\s*(?:" + System.Text.RegularExpressions.Regex.Escape(options.CountSuffix!) + @")?\s*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!quantified.Success || !ShorthandCount.TryParse(quantified.Groups["n"].Value, out var count))
            return null;

        var leadCount = 0;
        if (quantified.Groups["leads"].Success)
        {
            // Every trimmed entry must be a lead word, and a lead section must exist. One unknown
            // word rejects the count shape rather than being dropped.
            var leads = quantified.Groups["leads"].Value.Split(separators, StringSplitOptions.TrimEntries);
            if (options?.LeadSectionId is null || options.LeadWords is not { } leadWords || !leads.All(w => leadWords.Contains(w, StringComparer.OrdinalIgnoreCase)))
                return null;
            // Each lead word is one lead player, so "A.A + 3" gives 2 when "." is a separator.
            leadCount = leads.Length;
        }

        // A count never names instruments, so the main section gets no players.
        var main = new SectionAllocation(segment.Targets[0], count, null);
        return options?.LeadSectionId is { } lead
            ? [main, new SectionAllocation(lead, leadCount, [])]
            : [main];
    }

    /// <summary>
    /// The shape when the whole segment is the format's "no, without this section". Zero for
    /// the section and for its lead section, if it has one.
    /// </summary>
    public IReadOnlyList<SectionAllocation> ParseMissing(
        ParsingSegmentDefinition segment,
        InstrumentationParsingContext context)
    {
        if ((segment.Options as InstrumentListOptions)?.LeadSectionId is not { } lead)
            return [new SectionAllocation(segment.Targets[0], 0, [])];
        return [new SectionAllocation(segment.Targets[0], 0, []), new SectionAllocation(lead, 0, [])];
    }

    public string? Format(
        ParsingSegmentDefinition segment,
        IReadOnlyDictionary<Guid, SectionAllocation> allocations,
        InstrumentationParsingContext context)
    {
        var options = segment.Options as InstrumentListOptions;
        var joiner = context.Scheme.TertiarySeparators.FirstOrDefault() ?? ".";

        var main = allocations.GetValueOrDefault(segment.Targets[0]);
        // The lead section is written as its first lead word repeated once per lead player: 2
        // players and first word "A" give ["A", "A"]. A missing allocation counts as zero.
        var lead = options?.LeadSectionId is { } leadId && options.LeadWords is [var leadName, ..]
            ? Enumerable.Repeat(leadName, allocations.GetValueOrDefault(leadId)?.PlayerCount ?? 0).ToArray()
            : [];

        // This writes "3", or "A.A+3" with leads, without the suffix, which ParseCount accepts
        // back. A single listed player switches to the named shape.
        if (options?.CountSuffix is not null && main is { PlayerCount: > 0, Players: null or { Count: 0 } })
            return lead.Length == 0 ? (main.PlayerCount).ToString() : $"{string.Join(joiner, lead)}+{main.PlayerCount}";

        var body = (main is not null && main.PlayerCount != 0) ? context.DoublingStyleFor(segment).Format(main.Players ?? []) : null;
        var all = lead.Concat(body is not null ? [body] : []).ToArray();
        // With no lead words and a main section that is zero or absent, the none text is returned
        // instead.
        return all.Length == 0 ? options?.NoneText : string.Join(joiner, all);
    }
}
