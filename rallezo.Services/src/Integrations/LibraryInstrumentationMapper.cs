/*
 * Turns a library's instrumentation entries into an Instrumentation: one allocation of players per
 * ensemble section, in the order sections are first given players. CreateAsync loads the sections,
 * the instruments and the instrument-to-section lookup once, and the mapper then only reads that
 * state. Map walks the entries in order. Entries that list their own players are set aside and
 * seated last by PlaceGiven. Every other entry is placed by its role, by the section or instrument
 * it names, or by the pieces of its detail, which ReadPiece turns into players. All name matching
 * goes through Key and FindInstrument, and each section's SectionPlayers collects its additions
 * until ToAllocation collapses them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.InstrumentsAndSections.Models;
using rallezo.Services.Integrations.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.Integrations;

/// <summary>
/// Maps library instrumentation entries onto the ensemble's own instruments and sections.
/// Names and abbreviations are matched ignoring case, whitespace and full stops, and a
/// part that reaches no section of its own goes to the Extra section.
/// </summary>
public sealed partial class LibraryInstrumentationMapper
{
    private readonly Guid _ensembleId;
    private readonly IReadOnlyList<SectionModel> _sections;
    private readonly IReadOnlyList<InstrumentModel> _instruments;
    /// <summary>
    /// Read by SectionOf. Indexing an ILookup with an absent key yields an empty sequence, so an
    /// instrument in no section simply has no owner.
    /// </summary>
    private readonly ILookup<Guid, Guid> _sectionIdsByInstrumentId;
    private readonly IDoublingStyle _doublingStyle;
    /// <summary>
    /// NormaliseDetail rewrites each of these to a full stop, and Pieces then splits on it.
    /// </summary>
    private readonly IReadOnlyList<string> _detailSeparators;
    private readonly bool _matchSectionByInstrumentName;
    /// <summary>
    /// Keys are looked up with Key(text); values are instrument names that FindInstrument and
    /// Meaning look up again.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _meanings;

    public LibraryInstrumentationMapper(
        Guid ensembleId,
        IReadOnlyList<SectionModel> sections,
        IReadOnlyList<InstrumentModel> instruments,
        ILookup<Guid, Guid> sectionIdsByInstrumentId,
        IDoublingStyle doublingStyle,
        IReadOnlyList<string> detailSeparators,
        bool matchSectionByInstrumentName,
        IReadOnlyDictionary<string, string>? meanings = null)
    {
        _ensembleId = ensembleId;
        _sections = sections;
        _instruments = instruments;
        _sectionIdsByInstrumentId = sectionIdsByInstrumentId;
        _doublingStyle = doublingStyle;
        _detailSeparators = detailSeparators;
        _matchSectionByInstrumentName = matchSectionByInstrumentName;
        // A missing meanings map becomes an empty one, so every lookup below can use it without a
        // null check.
        _meanings = meanings ?? new Dictionary<string, string>();
    }

    // Each key of the meanings is a name's key, each value the instrument that name stands
    // for under the library's own naming.
    public static async Task<LibraryInstrumentationMapper> CreateAsync(
        ISectionsService sectionsService,
        IInstrumentsService instrumentsService,
        Guid ensembleId,
        IDoublingStyle doublingStyle,
        IReadOnlyList<string> detailSeparators,
        bool matchSectionByInstrumentName,
        IReadOnlyDictionary<string, string>? meanings = null)
    {
        // Sections, instruments and memberships are all read here, so Map and everything it calls
        // do no loading of their own.
        var sections = sectionsService.GetSections(ensembleId, includeDisabled: false).ToArray();
        var instruments = (await instrumentsService.LoadInstrumentsAsync()).ToArray();
        var sectionIdsByInstrumentId = await instrumentsService.GetSectionIdsByInstrumentIdAsync();

        return new LibraryInstrumentationMapper(
            ensembleId,
            sections,
            instruments,
            sectionIdsByInstrumentId,
            doublingStyle,
            detailSeparators,
            matchSectionByInstrumentName,
            meanings);
    }

    /// <summary>
    /// The result holds one allocation per section that received players, in the order PlayersOf
    /// first created each builder; sections whose allocation ends with no players are dropped.
    /// </summary>
    public Instrumentation Map(IEnumerable<LibraryEntry> entries)
    {
        // Kept as a list rather than a dictionary so that allocation order follows the order in
        // which entries first reached each section.
        var builders = new List<(SectionModel Section, SectionPlayers Players)>();

        // Every ensemble has an Extra section, so unmatched entries always have one to go to.
        var extra = _sections.FirstOrDefault(s => s.Role == SectionRole.Extra)
                  ?? throw new InvalidOperationException(
                      "Every ensemble has an Extra section.");

        // Players the model listed itself, with their entries, in file order.
        var given = new List<(LibraryEntry Entry, PlayerSpec Player)>();

        // Entries are read once, in order; the players collected in given are only placed after
        // the loop, so within a section they follow the players from plain lines.
        foreach (var entry in entries)
        {
            // An entry that lists its own players is placed as given.
            if (entry.Players is { } listed)
            {
                // Each player keeps a reference to its entry, which PlaceGiven later compares by
                // reference to group and number the entry's parts.
                given.AddRange(listed.Select(player => (entry, player)));
                continue;
            }

            // A missing name becomes empty, which FindSection and FindInstrument both treat as
            // matching nothing.
            var name = entry.Name?.Trim() ?? "";
            var detail = NormaliseDetail(entry.Detail);

            // The entry's own role where it carries one, and otherwise the section it names.
            var section = entry.Role is { } role
                ? _sections.FirstOrDefault(s => s.Role == role)
                : FindSection(name);

            // A role the ensemble has no section for: its pieces go to the Extra section,
            // unless the entry is optional.
            if (entry.Role is not null && section is null)
            {
                // An optional entry whose role has no section is dropped entirely, with no players
                // anywhere.
                if (!entry.IsOptional)
                {
                    foreach (var piece in Pieces(detail))
                    {
                        InstrumentedExtra(name, piece);
                    }
                }
                continue;
            }

            // Besides the entry's own flag, a line that names the Extra section itself counts as
            // extra.
            var isExtra = entry.IsExtra || section is not null && section.Role == SectionRole.Extra;

            if (isExtra)
            {
                // Clearing the section sends extra lines down the pieces path below, where a piece
                // naming an instrument that some section holds still goes to that section.
                section = null;
            }

            // A line with no section may still name an instrument, whose section takes it.
            if (section is null && !isExtra && _matchSectionByInstrumentName
                && FindInstrument(name) is { } named
                && SectionOf(named.Instrument) is { } owner)
            {
                // With no number, a strings section still gets one player and any other gets none;
                // for example, an unnumbered line naming a wind instrument adds a builder whose
                // count is zero, and the allocation is filtered out later.
                var count = entry.Number ?? (IsStrings(owner) ? 1 : 0);
                var player = new PlayerSpec(
                    [InstrumentRef.Abbreviation(named.Abbreviation, named.Instrument.Id)]);
                // The count is passed both as the listed players and as the total, so nothing is
                // left over as unlisted.
                PlayersOf(owner).Add(Enumerable.Repeat(player, count).ToArray(), count);
                continue;
            }

            if (section is null)
            {
                if (detail.Length == 0)
                {
                    if (entry.Number is > 0)
                    {
                        // A bare count: the Extra section holds it for an extra entry,
                        // and otherwise it becomes unmatched players.
                        if (isExtra && extra is not null)
                        {
                            // Listed is empty, so SectionPlayers keeps the whole number as
                            // unlisted players.
                            PlayersOf(extra).Add(
                                Array.Empty<PlayerSpec>(), entry.Number.Value);
                        }
                        else
                        {
                            Unmatched(name, Array.Empty<string>(), entry.Number.Value);
                        }
                    }
                    continue;
                }

                // The pieces are materialised so their count can be compared with the unresolved
                // ones below.
                var pieces = Pieces(detail).ToArray();
                var resolved = new List<string>();
                foreach (var piece in pieces)
                {
                    // A piece naming an instrument that one of the sections holds goes there.
                    if (ReadPiece(piece, null).FirstOrDefault()?.Instruments.FirstOrDefault()
                            ?.InstrumentId is { } instrumentId
                        && _instruments.FirstOrDefault(i => i.Id == instrumentId)
                            is { } instrument
                        && SectionOf(instrument) is { } owned)
                    {
                        var players = ReadPiece(piece, owned);
                        PlayersOf(owned).Add(players, players.Count);
                        continue;
                    }
                    resolved.Add(piece);
                }

                // Where no piece found a section, the line is kept as unmatched players;
                // otherwise the remaining pieces go to the Extra section.
                if (resolved.Count == pieces.Length && !isExtra)
                {
                    Unmatched(name, resolved, entry.Number);
                    continue;
                }

                foreach (var piece in resolved)
                {
                    InstrumentedExtra(name, piece);
                }
                continue;
            }

            // The section's own line: its pieces are read in the section's terms.
            var read = Pieces(detail).SelectMany(piece => ReadPiece(piece, section)).ToArray();

            // SectionPlayers keeps only the number beyond the players read as unlisted; for
            // example, number 4 with two read players adds two unlisted players.
            PlayersOf(section).Add(read, entry.Number ?? (IsStrings(section) ? 1 : 0));
        }

        // The local PlayersOf is passed on, so given players land in the same builders and keep
        // their first-touched order.
        PlaceGiven(given, PlayersOf, extra);

        var allocations = builders
            .Select(b => b.Players.ToAllocation(b.Section.Id))
            .Where(a => a.PlayerCount > 0)
            .ToArray();

        return new Instrumentation(_ensembleId, allocations);

        // The lookup is by section id; when no builder matches, FirstOrDefault yields a default
        // tuple whose Players is null, and a new builder is appended.
        SectionPlayers PlayersOf(SectionModel section)
        {
            var players = builders.FirstOrDefault(b => b.Section.Id == section.Id).Players;
            if (players is not null)
            {
                return players;
            }

            players = new SectionPlayers();
            builders.Add((section, players));
            return players;
        }

        // Every player of the line goes to Extra under the line's name. For example, name "Keys",
        // number 2 and the piece "pf" give two players named "Keys 1" and "Keys 2", and only the
        // first also takes the instruments read from "pf".
        void Unmatched(string name, IReadOnlyList<string> pieces, int? number)
        {
            // The player count is the larger of the line's number and its piece count, so every
            // piece has a player to sit on.
            var count = Math.Max(number ?? 0, pieces.Count);
            // The name is read as an instrument, or without its trailing number; failing
            // both, it is kept as written.
            var found = FindInstrument(name)
                ?? (TrailingNumber().Match(name) is { Success: true } numbered
                    ? FindInstrument(numbered.Groups["name"].Value)
                    : null);
            // A name that matches no instrument is kept as plain text with no instrument id.
            var ownInstrument = found is { } known
                ? InstrumentRef.Abbreviation(known.Abbreviation, known.Instrument.Id)
                : new InstrumentRef(name, null);
            // The doubling for player k comes from piece k only; section defaults and a repeat of
            // the player's own instrument are left out.
            var players = Enumerable.Range(0, count)
                .Select(k =>
                {
                    // The piece at the player's place adds its other instruments as doublings.
                    IEnumerable<InstrumentRef> doubling = k < pieces.Count
                        ? ReadPiece(pieces[k], null).FirstOrDefault()?.Instruments
                            .Where(i => !i.IsSectionDefault
                                && (i.InstrumentId is null
                                    || i.InstrumentId != ownInstrument.InstrumentId))
                            ?? []
                        : [];
                    // A numbered suffix is added only when the line makes more than one player.
                    return new PlayerSpec(
                        [ownInstrument, .. doubling],
                        CustomName: count > 1 ? $"{name} {k + 1}" : name);
                })
                .ToArray();
            // The player array serves as both the listed players and the count, so no unlisted
            // players are added.
            PlayersOf(extra).Add(players, players.Length);
        }

        // The piece is read with no section, so none of its players becomes a section default.
        void InstrumentedExtra(string name, string piece)
        {
            var players = ReadPiece(piece, null);
            PlayersOf(extra).Add(players, players.Count);
        }
    }

    // Places the players the model listed itself. Players combined with the previous one
    // stay with it; a part that reaches no section goes to the Extra section under its
    // entry's name, and each section seats its own instrument's parts first.
    private void PlaceGiven(
        IReadOnlyList<(LibraryEntry Entry, PlayerSpec Player)> given,
        Func<SectionModel, SectionPlayers> playersOf,
        SectionModel extra)
    {
        // A player flagged as combined joins the previous part only when it comes from the same
        // entry, compared by reference; otherwise, including at the very start, it opens a new
        // part.
        var parts = new List<(LibraryEntry Entry, List<PlayerSpec> Players)>();
        foreach (var (entry, player) in given)
        {
            if (player.CombinedWithPrevious && parts.Count > 0
                && ReferenceEquals(parts[^1].Entry, entry))
            {
                parts[^1].Players.Add(player);
            }
            else
            {
                parts.Add((entry, [player]));
            }
        }

        // Counts every part of each entry, including parts that do reach a section, to decide
        // below whether unmatched parts need a number suffix.
        var partsPerEntry = parts
            .GroupBy(p => (object)p.Entry, ReferenceEqualityComparer.Instance)
            .ToDictionary(g => g.Key, g => g.Count(), ReferenceEqualityComparer.Instance);
        // Running count of unmatched parts seen per entry, used to number them in order.
        var seen = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        var desks = new List<(SectionModel Section,
            List<(LibraryEntry Entry, List<PlayerSpec> Players)> Own,
            List<(LibraryEntry Entry, List<PlayerSpec> Players)> Others)>();

        foreach (var part in parts)
        {
            var (entry, players) = part;
            // The first instrument of the part's first player decides the section, unless the
            // entry carries a role.
            var first = players[0].Instruments.FirstOrDefault();
            var instrument = InstrumentOf(first);
            var section = entry.Role is { } role
                ? _sections.FirstOrDefault(s => s.Role == role)
                : instrument is not null ? SectionOf(instrument) : null;

            // A part whose first player has no instruments at all goes to Extra as well, even when
            // its role names a section.
            if (section is null || first is null)
            {
                // An optional part is dropped; any other is numbered among its entry's parts.
                if (entry.IsOptional)
                {
                    continue;
                }

                // For example, an entry with three parts that all miss a section yields "Perc 1",
                // "Perc 2" and "Perc 3"; a lone part keeps the bare entry name. Only the part's
                // first player takes the name, and only when it has none.
                var number = seen[entry] = seen.GetValueOrDefault(entry) + 1;
                var customName = partsPerEntry[entry] <= 1 ? entry.Name : $"{entry.Name} {number}";
                var unmatched = players
                    .Select((p, k) => k == 0 ? p with { CustomName = p.CustomName ?? customName } : p)
                    .ToArray();
                playersOf(extra).Add(unmatched, unmatched.Length);
                continue;
            }

            // The tuple holds its lists by reference, so a copy returned by FirstOrDefault still
            // adds to the desk stored in the list.
            var desk = desks.FirstOrDefault(d => d.Section.Id == section.Id);
            if (desk.Section is null)
            {
                desk = (section, [], []);
                desks.Add(desk);
            }

            // Own parts play the instrument named like the section; the others play other
            // instruments that the section holds.
            if (instrument is not null && IsOwnInstrument(instrument, section))
            {
                desk.Own.Add(part);
            }
            else
            {
                desk.Others.Add(part);
            }
        }

        foreach (var (section, own, others) in desks)
        {
            // Several unnumbered single-instrument parts of one entry are numbered in turn.
            var split = others
                .GroupBy(o => (object)o.Entry, ReferenceEqualityComparer.Instance)
                .SelectMany(g => g.Count() > 1 && g.All(o => o.Players is
                        [{ Instruments: [{ IsSectionDefault: false, Number: null }] }])
                    ? g.Select((o, k) => new List<PlayerSpec>
                    {
                        o.Players[0] with
                        {
                            Instruments = [o.Players[0].Instruments[0].WithNumber(k + 1)]
                        }
                    })
                    : g.Select(o => o.Players))
                .ToList();

            // Own parts with a number come first, in number order, then the others.
            var players = own
                .OrderBy(o => OwnNumber(o.Players[0], section) is null ? 1 : 0)
                .ThenBy(o => OwnNumber(o.Players[0], section) ?? 0)
                .Select(o => o.Players)
                .Concat(split)
                .SelectMany(p => p)
                .ToList();

            // Own parts sharing a designation are given display numbers in order.
            var designated = players
                .Where(p => IsOwnPart(p, section)
                    && Designation(p) != PartDesignation.None
                    && p.DisplayNumber is null)
                .GroupBy(Designation)
                .Where(g => g.Count() > 1)
                .SelectMany(g => g.Select((p, k) => (Player: p, Number: k + 1)))
                .ToDictionary(x => (object)x.Player, x => x.Number, ReferenceEqualityComparer.Instance);

            // An own part without a number takes the lowest one not yet used.
            var used = players.Select(p => OwnNumber(p, section)).OfType<int>().ToHashSet();
            var next = 1;
            // Parts of other instruments pass through unchanged; own parts become the section
            // default with their number, keep any later instruments as doublings and take their
            // designation at player level.
            var placed = players
                .Select(p =>
                {
                    if (!IsOwnPart(p, section))
                    {
                        return p;
                    }

                    var number = OwnNumber(p, section);
                    if (number is null)
                    {
                        while (used.Contains(next))
                        {
                            next++;
                        }
                        number = next;
                        used.Add(next);
                    }

                    return p with
                    {
                        Instruments = [InstrumentRef.SectionDefault(number.Value), .. p.Instruments.Skip(1)],
                        Designation = Designation(p),
                        DisplayNumber = designated.TryGetValue(p, out var display) ? display : p.DisplayNumber
                    };
                })
                .ToArray();

            // Listed players and count are equal here, so this addition has no unlisted players.
            playersOf(section).Add(placed, placed.Length);
        }
    }

    /// <summary>
    /// Yields null for a missing reference, a reference with no id, or an id that matches no loaded
    /// instrument.
    /// </summary>
    private InstrumentModel? InstrumentOf(InstrumentRef? instrument) =>
        instrument?.InstrumentId is { } id
            ? _instruments.FirstOrDefault(i => i.Id == id)
            : null;

    /// <summary>
    /// Only the player's first instrument decides whether the part is one of the section's own.
    /// </summary>
    private bool IsOwnPart(PlayerSpec player, SectionModel section) =>
        InstrumentOf(player.Instruments.FirstOrDefault()) is { } instrument
        && IsOwnInstrument(instrument, section);

    // The number a part carries on the desk, where it plays the desk's own instrument.
    private int? OwnNumber(PlayerSpec player, SectionModel section) =>
        IsOwnPart(player, section) ? player.Instruments[0].Number : null;

    // The player's designation, or else that of its first instrument.
    private static PartDesignation Designation(PlayerSpec player) =>
        player.Designation == PartDesignation.None
            ? player.Instruments.FirstOrDefault() is { } first
                ? first.Designation
                : PartDesignation.None
            : player.Designation;

    // Every configured separator but the slash is read as a full stop.
    private string NormaliseDetail(string? detail)
    {
        // A null detail becomes empty and yields no pieces.
        var normalised = detail?.Trim() ?? "";
        // Empty separators are skipped because string.Replace throws on an empty old value; the
        // slash is left as it is, so it stays within a piece.
        foreach (var separator in _detailSeparators.Where(s => s.Length > 0 && s != "/"))
        {
            normalised = normalised.Replace(separator, ".");
        }
        return normalised;
    }

    /// <summary>
    /// Empty pieces are dropped, so a detail like "fl..ob." gives two pieces.
    /// </summary>
    private static IEnumerable<string> Pieces(string detail) =>
        detail.Split('.').Select(p => p.Trim()).Where(p => p.Length > 0);

    /// <summary>
    /// A piece is read as its own players. A count before an instrument is that many
    /// players of it; otherwise the doubling style reads the piece and each instrument is
    /// resolved. Under a section, a player who is just the section's own instrument is the
    /// section default.
    /// </summary>
    private IReadOnlyList<PlayerSpec> ReadPiece(string piece, SectionModel? section)
    {
        // All three parts must succeed, the count and the instrument text as well as the read
        // count; if any fails, the piece falls through to the doubling style.
        if (CountedInstrument().Match(piece) is { Success: true } counted
            && FindInstrument(counted.Groups["instrument"].Value) is { } matched
            && ShorthandCount.Read(counted.Groups["count"].Value) is { } count)
        {
            // For example, "3fl" read under a section whose own instrument it names gives three
            // section-default players.
            if (section is not null && IsOwnInstrument(matched.Instrument, section))
            {
                return Enumerable.Repeat(PlayerSpec.SectionDefault, count).ToArray();
            }

            var instrument = InstrumentRef.Abbreviation(
                matched.Abbreviation, matched.Instrument.Id);
            // Elsewhere, "3fl" gives three players numbered 1 to 3 through WithNumber, while a
            // count of one leaves the single instrument unnumbered.
            return Enumerable.Range(1, count)
                .Select(number => new PlayerSpec(
                    [count > 1 ? instrument.WithNumber(number) : instrument]))
                .ToArray();
        }

        // The doubling style splits the piece into players, each of whose instruments is then
        // resolved against the ensemble's instruments and the meanings.
        return _doublingStyle.Parse(piece)
            .Select(player => player with
            {
                Instruments = player.Instruments.Select(Resolve).ToArray()
            })
            .Select(player => section is not null && IsJustOwnInstrument(player, section)
                ? PlayerSpec.SectionDefault
                : player)
            .ToArray();
    }

    /// <summary>
    /// Only a bare player qualifies: one unnumbered, non-default instrument with a known id, no
    /// overdub, label, numbering or custom name, and an instrument that is the section's own.
    /// </summary>
    private bool IsJustOwnInstrument(PlayerSpec player, SectionModel section) =>
        player is { Instruments: [{ IsSectionDefault: false, Number: null, InstrumentId: { } id }],
                    IsOverdub: false, IsLabelled: false, HasNumbering: false, CustomName: null }
        && _instruments.FirstOrDefault(i => i.Id == id) is { } instrument
        && IsOwnInstrument(instrument, section);

    /// <summary>
    /// Tried in order: the whole text as an instrument, the text without its number as an
    /// instrument, the unnumbered text's meaning, then the whole text's meaning; the first hit
    /// wins, and anything else is returned unchanged.
    /// </summary>
    private InstrumentRef Resolve(InstrumentRef instrument)
    {
        // Section defaults have no text to look up.
        if (instrument.IsSectionDefault)
        {
            return instrument;
        }

        // A match replaces the written text with the instrument's abbreviation and attaches its
        // id.
        if (FindInstrument(instrument.Text) is { } found)
        {
            return instrument with
            {
                Text = found.Abbreviation,
                InstrumentId = found.Instrument.Id
            };
        }

        // A numbered instrument is tried again without its number, which it then keeps.
        if (instrument.Number is { } number)
        {
            var unnumbered = instrument.WithNumber(null);
            if (FindInstrument(unnumbered.Text) is { } rendered)
            {
                return (instrument with
                {
                    Text = rendered.Abbreviation,
                    InstrumentId = rendered.Instrument.Id
                }).WithNumber(number);
            }

            if (Meaning(unnumbered.Text) is { } figured)
            {
                return (instrument with { Text = figured }).WithNumber(number);
            }
        }

        return Meaning(instrument.Text) is { } remeant
            ? instrument with { Text = remeant }
            : instrument;
    }

    /// <summary>
    /// Whether a text names one of the instruments, by abbreviation or name, or has a
    /// meaning under the library's own naming.
    /// </summary>
    public bool IsInstrument(string text) =>
        FindInstrument(text) is not null || Meaning(text) is not null;

    /// <summary>The instrument a name means under this library's own naming, if it has one.</summary>
    private string? Meaning(string text) =>
        _meanings.TryGetValue(Key(text), out var meant) && meant.Length > 0
            ? char.ToUpper(meant[0], System.Globalization.CultureInfo.InvariantCulture) + meant[1..]
            : null;

    /// <summary>
    /// For example, "Horn 3" finds no section by its full name, so the trailing number is stripped
    /// and "Horn" is tried; a name that is only digits does not match the pattern.
    /// </summary>
    private SectionModel? FindSection(string name)
    {
        if (name.Length == 0)
        {
            return null;
        }

        if (SectionNamed(name) is { } exact)
        {
            return exact;
        }

        if (TrailingNumber().Match(name) is { Success: true } numbered)
        {
            return SectionNamed(numbered.Groups["name"].Value);
        }

        return null;
    }

    private SectionModel? SectionNamed(string name)
    {
        // Every name of each section is compared by key, and the first section in list order with
        // a match wins.
        var key = Key(name);
        return _sections.FirstOrDefault(s =>
            s.Names.Any(n => Key(n.Name) == key));
    }

    // The instrument a text names, with the abbreviation to write for it.
    private (InstrumentModel Instrument, string Abbreviation)? FindInstrument(string text)
    {
        // An empty key, from text that is all whitespace and full stops, matches nothing.
        var key = Key(text);
        if (key.Length == 0)
        {
            return null;
        }

        // Instruments that one of the sections holds come first.
        var candidates = _instruments
            .OrderBy(i => SectionOf(i) is null ? 1 : 0)
            .ToArray();

        // The library's own meaning of the text comes before any abbreviation.
        if (_meanings.TryGetValue(key, out var meant)
            && FindByName(candidates, Key(meant)) is { } viaMeaning)
        {
            return viaMeaning;
        }

        // An abbreviation written in the same case wins over one that differs only in case.
        var cased = CasedKey(text);
        // This pass covers every candidate before any caseless match is tried, so a same-case
        // abbreviation on a later instrument beats a caseless one on an earlier instrument.
        foreach (var instrument in candidates)
        {
            if (instrument.Abbreviations.FirstOrDefault(
                    a => CasedKey(a.Name) == cased)
                is { } exact)
            {
                return (instrument, exact.Name);
            }
        }
        // The caseless pass returns the abbreviation as the instrument stores it, not as it was
        // written.
        foreach (var instrument in candidates)
        {
            if (instrument.Abbreviations.FirstOrDefault(a => Key(a.Name) == key)
                is { } exact)
            {
                return (instrument, exact.Name);
            }
        }

        return FindByName(candidates, key);
    }

    /// <summary>
    /// An instrument whose name matches but which has no abbreviations is skipped, since a match
    /// must supply an abbreviation to write.
    /// </summary>
    private static (InstrumentModel Instrument, string Abbreviation)? FindByName(
        IEnumerable<InstrumentModel> candidates, string key)
    {
        // Candidates keep their given order, so the first matching instrument wins.
        foreach (var instrument in candidates)
        {
            if (instrument.Names.Any(n => Key(n.Name) == key)
                && instrument.Abbreviations.Count > 0)
            {
                // The default English abbreviation is preferred; otherwise the first listed is
                // used.
                var abbreviation =
                    instrument.Abbreviations.FirstOrDefault(a => a.Culture == "en" && a.IsDefault) ??
                    instrument.Abbreviations.First();
                return (instrument, abbreviation.Name);
            }
        }

        return null;
    }

    // The first section, in display order, whose membership holds the instrument.
    private SectionModel? SectionOf(InstrumentModel instrument)
    {
        // An instrument with no memberships yields an empty set, so the method returns null.
        var sectionIds = _sectionIdsByInstrumentId[instrument.Id].ToHashSet();
        return _sections
            .Where(s => sectionIds.Contains(s.Id))
            .OrderBy(s => s.SectionDisplayIndex)
            .FirstOrDefault();
    }

    // Whether one of the instrument's names is one of the section's names.
    private static bool IsOwnInstrument(InstrumentModel instrument, SectionModel section) =>
        instrument.Names.Any(i => section.Names.Any(s => Key(s.Name) == Key(i.Name)));

    /// <summary>
    /// A section with no family is never a strings section.
    /// </summary>
    private static bool IsStrings(SectionModel section) =>
        section.Family?.Id == Families.StringsFamilyId;

    // The key drops case, whitespace and full stops, so "D.bass" and "d bass" are one name.
    // Its cased form keeps the case.
    public static string Key(string text) =>
        CasedKey(text).ToLowerInvariant();

    /// <summary>
    /// Only whitespace and full stops are removed; case and every other character are kept.
    /// </summary>
    private static string CasedKey(string text) => new(
            text.Where(c => !char.IsWhiteSpace(c) && c != '.').ToArray());

    // A count before the instrument, as in "5fl": that many players of it.
    [GeneratedRegex(@"^\s*(?<count>\d+)\s*(?<instrument>[^\d/&@_]{2,})\s*$")]
    private static partial Regex CountedInstrument();

    /// <summary>
    /// The name must end in a non-digit and is matched lazily, so "Flute 12" gives "Flute" and the
    /// space before the digits falls outside the name.
    /// </summary>
    [GeneratedRegex(@"^(?<name>.*?\D)\s*\d+$")]
    private static partial Regex TrailingNumber();

    // Players are staffed in the order they are added, each addition with its count of
    // players beyond those it lists.
    private sealed class SectionPlayers
    {
        /// <summary>
        /// Each addition is kept separately, so unlisted players are filled in after the players
        /// listed with them rather than at the end.
        /// </summary>
        private readonly List<(IReadOnlyList<PlayerSpec> Listed, int Count)> _entries = [];

        /// <summary>
        /// For example, two listed players with a count of 5 keep 3 unlisted; a count below the
        /// listed number keeps none.
        /// </summary>
        public void Add(IReadOnlyList<PlayerSpec> listed, int count) =>
            // Only the count beyond the listed players is kept as unlisted.
            _entries.Add((listed, Math.Max(0, count - listed.Count)));

        /// <summary>
        /// The total is every listed and unlisted player. When no addition listed anyone, the
        /// allocation is just that total with no player list.
        /// </summary>
        public SectionAllocation ToAllocation(Guid sectionId)
        {
            var total = _entries.Sum(e => e.Listed.Count + e.Count);
            if (_entries.All(e => e.Listed.Count == 0))
            {
                return new SectionAllocation(sectionId, total, null);
            }

            var players = new List<PlayerSpec>();
            foreach (var (listed, unlisted) in _entries)
            {
                foreach (var player in listed)
                {
                    // A listed player with no instruments that is not an overdub becomes a section
                    // default numbered one past what PlayerNumbering.NumberAfter reports for the
                    // players so far.
                    players.Add(
                        player.Instruments.Count == 0 && !player.IsOverdub
                            ? new PlayerSpec(
                                [InstrumentRef.SectionDefault(PlayerNumbering.NumberAfter(players) + 1)],
                                CustomName: null)
                            : player);
                }
                // After each addition, PlayerNumbering.WithUnlisted is given the target length of
                // the players so far plus this addition's unlisted count, so unlisted players are
                // filled in at this point.
                players = PlayerNumbering.WithUnlisted(players, players.Count + unlisted).ToList();
            }

            // A section of plain numbered defaults is just its count, so it needs no player list.
            var plain = players.Select((p, i) =>
                    p.Instruments.Count == 1 && p.Instruments[0] == InstrumentRef.SectionDefault(i + 1)
                    && !p.IsOverdub && !p.IsLabelled && !p.HasNumbering
                    && !p.CombinedWithPrevious
                    && p.CustomName is null)
                .All(isPlain => isPlain);

            return new SectionAllocation(sectionId, total, plain ? null : players);
        }
    }
}
