/*
 * Turns an orchestration formula into LibraryEntry records. Read strips parenthesised asides,
 * resolves "x or y" counts, splits the formula into dash-separated groups, and reads the first two
 * as the four woodwind and four brass counts when they fit. Every later group becomes timpani and
 * percussion, strings, or a free-text entry. Soloists come from "_solo" ensemble items or, failing
 * those, from a concerto title through TitleSoloists, and IsVocal decides whether a vocal score is
 * added. The regexes are source-generated and the tables are static and read-only, so no call
 * depends on another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Integrations.Models;

namespace rallezo.Services.Integrations;

/// <summary>
/// Translates a Daniels Orchestration formula into library entries. It reads the whole
/// formula: the wind and brass counts, timpani and percussion, strings and any other group,
/// then adds soloists and a vocal score where the piece has them.
/// </summary>
public static partial class DanielsFormula
{
    /// <summary>
    /// Listed in score order: Counts pairs a group's four tokens with these entries by position,
    /// and the abbreviation lets ExpandRanges drop a leading "hn" from "hn5-8".
    /// </summary>
    private static readonly (string Name, string Abbreviation)[] Woodwind =
        [("Flute", "fl"), ("Oboe", "ob"), ("Clarinet", "cl"), ("Bassoon", "bn")];

    private static readonly (string Name, string Abbreviation)[] Brass =
        [("Horn", "hn"), ("Trumpet", "tp"), ("Trombone", "tbn"), ("Tuba", "tuba")];

    /// <summary>
    /// Lookups here use exact abbreviations. The default strings set skips "vn", so it gives Violin
    /// 1, Violin 2, Viola, Cello, Double bass.
    /// </summary>
    private static readonly (string Abbreviation, string Name)[] Strings =
        [("vn1", "Violin 1"), ("vn2", "Violin 2"), ("vn", "Violin"), ("va", "Viola"), ("vc", "Cello"), ("db", "Double bass")];

    /// <summary>
    /// IsVoiceLetters tries every code at each position, so this order does not change the result;
    /// matching is case-sensitive.
    /// </summary>
    private static readonly string[] Voices = ["Bar", "Ms", "Ct", "S", "A", "T", "B"];

    /// <summary>
    /// Entries come out in a fixed order: woodwind, brass, the other groups as written, soloists,
    /// then the vocal score. A null formula reads as empty and yields only soloist and vocal
    /// entries.
    /// </summary>
    public static IReadOnlyList<LibraryEntry> Read(
        string formula,
        IReadOnlyList<(string Name, int Count)>? ensemble = null,
        string? title = null,
        string? additionalInfo = null,
        Func<string, bool>? isInstrument = null)
    {
        var entries = new List<LibraryEntry>();
        // Parentheses go first, then "or" counts. For example, "2 or 3 2 2 2 — 4 2 3 1 — tmp+1 —
        // str" gives the groups "3 2 2 2", "4 2 3 1", "tmp+1" and "str".
        var groups = Groups(EitherCount()
            .Replace(Parentheses().Replace(formula ?? "", ""), LargerCount)).ToList();

        foreach (var sections in new[] { Woodwind, Brass })
        {
            // When the first group is not four readable counts, the loop stops before brass too.
            // Both groups are then handled one by one below.
            if (groups.Count == 0 || Counts(groups[0], sections) is not { } counts)
            {
                break;
            }
            groups.RemoveAt(0);
            entries.AddRange(counts.Select((count, i) => new LibraryEntry(
                sections[i].Name, count.Number, count.Detail)));
        }

        foreach (var group in groups)
        {
            // "3 tmp + 1 perc" counts timpani and percussion; a count left out is one.
            var groupTimpanYeah = TimpaniAndPercussion().Match(group);
            // Only digits reach Count, so a group falls to the later branches only if
            // ShorthandCount rejects them. "tmp+2" gives Timpani 1 and Percussion 2, and "tmp"
            // alone gives only timpani. "perc" alone gives Percussion 1, because its empty count
            // capture still succeeds.
            if (groupTimpanYeah.Success
                && Count(groupTimpanYeah.Groups["timpanists"].Value) is { Valid: true } timpanists
                && Count(groupTimpanYeah.Groups["percussionists"].Value) is { Valid: true } percussionists)
            {
                if (groupTimpanYeah.Groups["timpani"].Success)
                {
                    entries.Add(new LibraryEntry("Timpani", timpanists.Number ?? 1));
                }
                if (groupTimpanYeah.Groups["percussionists"].Success)
                {
                    entries.Add(new LibraryEntry("Percussion", percussionists.Number ?? 1));
                }
            }
            else if (StringsGroup().IsMatch(group))
            {
                // A counted strings group names the sections that play; otherwise the
                // sections listed in the ensemble, and failing those every section but
                // the undivided violins.
                var listed = ensemble?.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    ?? new HashSet<string>();
                var withPlayers = StringsWithPlayers(group);
                // The bracket numbers only choose the sections; each strings entry has a count of
                // 1. If a counted group has every section at zero, no strings entries are added,
                // because the default set applies only when withPlayers is null.
                var players = withPlayers ?? Strings
                    .Where(s => listed.Contains(s.Abbreviation)).ToArray();
                entries.AddRange((withPlayers is null && players.Length == 0
                        ? Strings.Where(s => s.Abbreviation != "vn")
                        : players)
                    .Select(s => new LibraryEntry(s.Name, 1)));
            }
            else
            {
                // An unrecognised group is kept as text with commas turned into dots, so "hp, cel"
                // becomes "hp.cel".
                entries.Add(new LibraryEntry(null, null, ListSeparator().Replace(group, "."), null, true));
            }
        }

        // Soloists entered in the ensemble carry a "_solo" suffix; without any, a
        // concerto title may name them.
        var soloists = (ensemble ?? []).Where(e => e.Name.EndsWith(
            "_solo", StringComparison.OrdinalIgnoreCase) && e.Count > 0)
            .Select(e => (Name: e.Name[..^"_solo".Length], e.Count)).ToList();
        // Ensemble soloists win outright. Without isInstrument, a title never yields soloists.
        if (soloists.Count == 0 && isInstrument is not null)
        {
            soloists.AddRange(TitleSoloists(title, isInstrument));
        }
        foreach (var (name, count) in soloists)
        {
            // The detail repeats the name once per player: ("vn_solo", 2) becomes Solo, 2,
            // "vn.vn".
            entries.Add(new LibraryEntry("Solo", count, string.Join(".", Enumerable.Repeat(name, count)),
                SectionRole.Soloist));
        }

        // A choral or sung piece also gets a vocal score.
        if (IsVocal(additionalInfo))
        {
            entries.Add(new LibraryEntry(null, 1, "Vocal Score", SectionRole.Score, false, true));
        }

        return entries;
    }

    /// <summary>
    /// The soloists a concerto title names after its first comma, as in
    /// 'Concerto, 2 violins &amp; cello'. Reading stops at the first piece whose names
    /// are not all instruments; a title that is no concerto names none.
    /// </summary>
    public static IReadOnlyList<(string Name, int Count)> TitleSoloists(
        string title, Func<string, bool> isInstrument)
    {
        // In "Double concerto, violin & cello, in A minor", "Double concerto" matches, and "violin
        // & cello" gives two names with a count of 1 each. Reading continues with "in A minor"
        // only if isInstrument accepts it. A title without a comma names no soloists.
        var words = (title ?? "").Split(',').Select(p => p.Trim()).ToArray();
        if (words.Length < 2 || !ConcertoWord().IsMatch(words[0]))
        {
            return [];
        }

        var soloists = new List<(string Name, int Count)>();
        foreach (var piece in words.Skip(1))
        {
            // "2 violins" becomes ("violins", 2), and the plural is passed to isInstrument as
            // written. An unreadable number keeps the whole text with a count of 1.
            var names = piece.Split('&').Select(n => n.Trim()).Where(n => n.Length > 0)
                .Select(n => CountedName().Match(n) is { Success: true } counted
                    && ShorthandCount.Read(counted.Groups["count"].Value) is { } count
                        ? (counted.Groups["name"].Value, count)
                        : (n, 1)).ToArray();
            // An empty piece also stops reading, as in "Concerto, , violin".
            if (names.Length == 0 || !names.All(n => isInstrument(n.Item1)))
            {
                break;
            }
            soloists.AddRange(names);
        }
        return soloists;
    }

    public static bool IsVocal(string? additionalInfo)
    {
        var text = additionalInfo ?? "";
        // "chorus" or "choir" anywhere counts, in any case and inside longer words. The "solo"
        // credit is case-sensitive, and its capture runs over every following letter, hyphen and
        // space. So "solos S A T B" passes, while "solos SATB and orchestra" captures "SATB and
        // orchestra" and fails.
        return Chorus().IsMatch(text) || VocalSoloists().Matches(text)
            .Any(m => IsVoices(m.Groups["voices"].Value));
    }

    private static bool IsVoices(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A capture of only spaces has no words and is not a voice list.
        return words.Length > 0 && words.All(word => VoiceWord().IsMatch(word) || IsVoiceLetters(word));
    }

    // Soloist credits may run the voice letters together, "MsSTCtB".
    private static bool IsVoiceLetters(string word) =>
        word.Length == 0 || Voices.Any(v => word.StartsWith(v, StringComparison.Ordinal)
            && IsVoiceLetters(word[v.Length..]));

    // Of two counts given as "2 or 3", the greater is taken.
    private static string LargerCount(System.Text.RegularExpressions.Match match) =>
        ShorthandCount.Read(match.Groups["first"].Value) is int first
        && ShorthandCount.Read(match.Groups["second"].Value) is int second
            ? Math.Max(first, second).ToString(CultureInfo.InvariantCulture)
            : match.Value;

    /// <summary>
    /// Only dashes, or a hyphen with whitespace on both sides, split groups, so "1-4" inside
    /// brackets stays whole. Collapsing whitespace leaves single spaces for Tokens.
    /// </summary>
    private static IEnumerable<string> Groups(string formula) =>
        GroupSeparator().Split(formula)
            .Select(g => Spaces().Replace(g, " ").Trim())
            .Where(g => g.Length > 0);

    private static IReadOnlyList<(int Number, string? Detail)>? Counts(
        string group, IReadOnlyList<(string Name, string Abbreviation)> sections)
    {
        var tokens = Tokens(group);
        // Exactly four tokens are required; "3 2 2" or five tokens read nothing at all.
        if (tokens.Count != 4)
        {
            return null;
        }

        var counts = new List<(int, string?)>();
        foreach (var (token, (_, abbreviation)) in tokens.Zip(sections))
        {
            var match = CountToken().Match(token);
            if (!match.Success || ShorthandCount.Read(match.Groups["number"].Value) is not int number)
            {
                return null;
            }
            counts.Add((number, match.Groups["detail"].Success
                ? ExpandRanges(match.Groups["detail"].Value, abbreviation) : null));
        }
        return counts;
    }

    // A count's brackets may hold spaces, "2[d2 a]": a space inside them is part
    // of that bracket, not the space the tokens are written with.
    private static IReadOnlyList<string> Tokens(string group)
    {
        var tokens = new List<string>();
        var token = new System.Text.StringBuilder();
        var depth = 0;
        foreach (var c in group)
        {
            if (c == '[') depth++;
            else if (c == ']') depth = Math.Max(0, depth - 1);
            if (c == ' ' && depth == 0)
            {
                if (token.Length > 0)
                {
                    tokens.Add(token.ToString());
                    token.Clear();
                }
            }
            else token.Append(c);
        }
        if (token.Length > 0)
        {
            tokens.Add(token.ToString());
        }
        return tokens;
    }

    /// <summary>
    /// Writes each run of desks in a "."-joined detail out in full: "5-8" becomes
    /// "1.2.3.4.5.6.7.8", filling in the desks before the run, and what follows a slash
    /// in "5-8/a" is kept on each desk. An item led by the instrument's own abbreviation,
    /// "hn5-8", is read without it.
    /// </summary>
    public static string ExpandRanges(string detail, string? own = null)
    {
        var expanded = new List<string>();
        foreach (var item in detail.Split('.').Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            // The own abbreviation is stripped only when a digit follows, in any case, so "Hn5-8"
            // becomes "5-8" while "hnx" is kept.
            var text = own is not null && item.Length > own.Length && char.IsDigit(item[own.Length])
                && item.StartsWith(own, StringComparison.OrdinalIgnoreCase) ? item[own.Length..] : item;
            var match = Range().Match(text);
            if (match.Success
                && ShorthandCount.Read(match.Groups["from"].Value) is int from
                && ShorthandCount.Read(match.Groups["to"].Value) is int to
                && from <= to)
            {
                for (var desk = expanded.Count + 1; desk < from; desk++)
                {
                    expanded.Add(desk.ToString(CultureInfo.InvariantCulture));
                }
                for (var desk = from; desk <= to; desk++)
                {
                    expanded.Add(desk.ToString(CultureInfo.InvariantCulture) + match.Groups["rest"].Value);
                }
            }
            else
            {
                expanded.Add(text);
            }
        }
        // Empty items are dropped, so "1..2" becomes "1.2".
        return string.Join(".", expanded);
    }

    /// <summary>
    /// An empty count is valid but has no number, so the caller uses one. Unreadable text is
    /// invalid.
    /// </summary>
    private static (bool Valid, int? Number) Count(string text)
    {
        if (text.Length == 0)
        {
            return (true, null);
        }
        return ShorthandCount.Read(text) is int count ? (true, count) : (false, null);
    }

    // A counted strings group, "str [10 8 6 4 2]", names the sections that have
    // players: five counts divide the violins, four do not.
    private static (string Abbreviation, string Name)[]? StringsWithPlayers(string group)
    {
        if (StringCountsGroup().Match(group) is not { Success: true } count)
        {
            return null;
        }
        var counts = count.Groups["counts"].Value.Split(new[] { '.', ' ' },
                StringSplitOptions.RemoveEmptyEntries)
            .Select(ShorthandCount.Read).ToArray();
        if (counts.Any(c => c is null))
        {
            return null;
        }
        string[] sections = counts.Length == 5
            ? ["vn1", "vn2", "va", "vc", "db"] : ["vn", "va", "vc", "db"];
        return sections
            .Where((_, i) => (counts[i] ?? 0) > 0)
            .Select(abbreviation => Strings.Single(s => s.Abbreviation == abbreviation)).ToArray();
    }

    [GeneratedRegex(@"\([^)]*\)")]
    private static partial Regex Parentheses();

    [GeneratedRegex(@"(?<first>\d+)\s+or\s+(?<second>\d+)")]
    private static partial Regex EitherCount();

    [GeneratedRegex(@"\s*[—–]\s*|\s+-\s+")]
    private static partial Regex GroupSeparator();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\s*,\s*")]
    private static partial Regex ListSeparator();

    [GeneratedRegex(@"^(?<number>\d+)(?:\[(?<detail>[^\]]*)\])?$")]
    private static partial Regex CountToken();

    [GeneratedRegex(@"^(?:(?:double|triple)\s+)?concert(?:o|ino)$|^sinfonia\s+concertante$", RegexOptions.IgnoreCase)]
    private static partial Regex ConcertoWord();

    [GeneratedRegex(@"^(?<count>\d+)\s+(?<name>.+)$")]
    private static partial Regex CountedName();

    [GeneratedRegex(@"^(?<from>\d+)\s*-\s*(?<to>\d+)(?<rest>/.*)?$")]
    private static partial Regex Range();

    /// <summary>
    /// The percussionists name appears in both alternatives, and .NET reports whichever one
    /// captured. After "+", "perc" is optional, but standing alone it is required.
    /// </summary>
    [GeneratedRegex(@"^(?:(?<timpanists>\d*)\s*(?<timpani>tmp)\s*(?:\+\s*(?<percussionists>\d+)\s*(?:perc)?)?|(?<percussionists>\d*)\s*perc)$", RegexOptions.IgnoreCase)]
    private static partial Regex TimpaniAndPercussion();

    [GeneratedRegex(@"^str\b", RegexOptions.IgnoreCase)]
    private static partial Regex StringsGroup();

    /// <summary>
    /// After the first count the pattern repeats three or four times, so it accepts only four or
    /// five counts; three counts fall back to the ensemble or the default set.
    /// </summary>
    [GeneratedRegex(@"^str\s*\[\s*(?<counts>\d+(?:[.\s]+\d+){3,4})\s*\]$", RegexOptions.IgnoreCase)]
    private static partial Regex StringCountsGroup();

    [GeneratedRegex(@"chorus|choir", RegexOptions.IgnoreCase)]
    private static partial Regex Chorus();

    [GeneratedRegex(@"\bsolos?\s+(?<voices>[A-Za-z\- ]+)")]
    private static partial Regex VocalSoloists();

    /// <summary>
    /// Whole voice names, or "voice"/"voices", are matched in any case, "Mezzo-soprano" included.
    /// </summary>
    [GeneratedRegex(@"^(?:soprano|mezzo(?:-soprano)?|contralto|tenor|countertenor|voices?)$", RegexOptions.IgnoreCase)]
    private static partial Regex VoiceWord();
}
