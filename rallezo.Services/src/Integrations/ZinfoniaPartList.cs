/*
 * Reads each catalogue UIC line into a library entry: Read skips score lines, ReadLine decodes a
 * line's codes through UicBits into players, and Instrument resolves each code against the library
 * instruments keyed by UIC. Codes are folded through DesignatedUics and EquivalentUics before
 * lookup, and unresolved codes fall back to a cleaned name. Vocal lines keep only resolved players
 * and get the Soloist role, as do other lines whose first code lies in the solo domain. Named and
 * the two regexes clean names the same way for entry names and for unknown instruments.
 */
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Collections;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;
using System.Text.RegularExpressions;

namespace rallezo.Services.Integrations;

/// <summary>
/// Converts the UICs on a Z-Infonia work into instrumentation structure.
/// </summary>
public static partial class ZinfoniaPartList
{
    /// <summary>
    /// Returns one entry per line, in input order, except score lines and vocal lines with no
    /// resolved player; a null line sequence gives an empty list.
    /// </summary>
    public static IReadOnlyList<Models.LibraryEntry> Read(
        IEnumerable<ZinfoniaUicLine> lines,
        IEnumerable<InstrumentModel> instruments)
    {
        // Grouping before ToDictionary keeps the first instrument for each UIC, since ToDictionary
        // would throw on a repeated key.
        Dictionary<uint, InstrumentModel> byUic =
            instruments.GroupBy(i => (uint)i.UIC).ToDictionary(g => g.Key, g => g.First());
        List<Models.LibraryEntry> entries = [];

        foreach (ZinfoniaUicLine line in lines ?? [])
        {
            if (line.Family == ScoresFamily)
            {
                continue;
            }
            (IReadOnlyList<PlayerSpec> specs, uint domain) = ReadLine(line, byUic);

            if (line.Family == VocalFamily)
            {
                // Only players whose first instrument carries an InstrumentId survive, so
                // unresolved vocal parts are dropped rather than listed by name.
                PlayerSpec[] further = specs.Where(p => p.Instruments.FirstOrDefault()?.InstrumentId is not null)
                    .ToArray();
                // a line wholly of instruments outside the library is not a line at all
                if (further.Length != 0)
                {
                    entries.Add(new Models.LibraryEntry(
                        Named(line.Name), null, null, SectionRole.Soloist, false, true, further));
                }

                continue;
            }
            // Non-vocal lines are kept even when nothing resolved; domain is that of the first
            // physical code, and 0 for a line with none, so such a line never gets the Soloist
            // role.
            entries.Add(new Models.LibraryEntry(
                Named(line.Name), null, null,
                domain == SoloDomain ? SectionRole.Soloist : null, false, false, specs));
        }

        return entries;
    }

    /// <summary>
    /// Removes a leading bracketed tag, then trims a trailing key after a digit from each
    /// slash-separated part; for example "[2] Horn 1 in F/Horn 2 in F" becomes "Horn 1/Horn 2",
    /// while "Clarinet in Bb" stays whole because no digit precedes " in".
    /// </summary>
    public static string Named(string name) => string.Join("/",
        PlacingRegex().Replace(name ?? "", "").Split('/').Select(part =>
            // strip a trailing transposition like "in F" after a part number
            TranspositionRegex().Replace(part, "").Trim()));

    /// <summary>
    /// Instruments not in the library, mapped onto an instrument they are commonly realised on.
    /// </summary>
    private static readonly Dictionary<uint, uint> EquivalentUics = new()
    {
        [262171] = 393243,
        [393252] = 131164,
        [524324] = 131164,
        [786468] = 131108,
        [1441828] = 131108,
        [1835044] = 131108,
        [917540] = 131108,
        [1572900] = 131108,
        [655396] = 131108,
        [524309] = 655381,
        [18874389] = 655381,
        [3801109] = 262165
    };
    /// <summary>
    /// Instrument codes that carry a part designation, folded to the base instrument and that
    /// designation, which replaces the one from the descriptor.
    /// </summary>
    private static readonly Dictionary<uint, (uint Instrument, PartDesignation Part)> DesignatedUics = new()
    {
        [1048660] = (131156, PartDesignation.Solo),
        [1179732] = (131156, PartDesignation.Repiano),
        [1703980] = (1048588, PartDesignation.Solo),
        [2621452] = (131084, PartDesignation.Solo),
    };
    /// <summary>
    /// Reads a line's UICs into player specs, one per player, with doublings joined to the player
    /// before them, and returns the domain of the first UIC.
    /// </summary>
    private static (IReadOnlyList<PlayerSpec> Specs, uint Domain) ReadLine(
        ZinfoniaUicLine line, IReadOnlyDictionary<uint, InstrumentModel> byUic)
    {
        // Codes that UicBits marks as no-physical are dropped first, so they neither create
        // players nor count when names are paired with codes.
        ulong[] uics = line.EnumerateUics().Where(u => !UicBits.IsNoPhysical(u)).ToArray();
        // metadata names may carry trailing notation noise, so only pair them up when unambiguous
        string[] names = (line.Name ?? "").Split('/').Select(n => n.Trim()).ToArray();
        // Names pair with codes by position only when the counts match; for "Fl/Picc" with three
        // codes, ElementAtOrDefault returns null and every code falls back to the whole line name.
        if (names.Length != uics.Length)
        {
            names = [];
        }

        List<List<InstrumentRef>> played = [];
        List<PartDesignation> designations = [];
        uint domain = uics.Length > 0 ? UicBits.GetDomainId(uics[0]) : 0;

        for (int i = 0; i < uics.Length; i++)
        {
            ulong code = uics[i];
            InstrumentRef instr =
                Instrument(code, byUic, names.ElementAtOrDefault(i) ?? line.Name ?? "", out PartDesignation desig);
            // A doubling code joins the player before it; a doubling that comes first has no
            // player to join and starts one.
            if (!UicBits.IsDoubling(code) || played.Count == 0)
            {
                played.Add([instr]);
                // Designations are held per player so the off-stage default, given when the code
                // is in the off-stage domain and its designation is zero, lands only on the
                // player's first instrument.
                designations.Add(UicBits.GetDomainId(code) == OffStageDomain && desig == 0
                    ? PartDesignation.Offstage
                    : desig);
            }
            else
            {
                // A doubling keeps its own designation on the instrument itself.
                played[^1].Add(instr with { Designation = desig });
            }
        }

        List<PlayerSpec> specs = played.Select(
                (instrumentsPlayed, i) =>
                {
                    // The first instrument takes the player's designation, and CombinedWithPrevious is
                    // false only for the line's first player.
                    List<InstrumentRef> combo = [instrumentsPlayed[0] with { Designation = designations[i] }];
                    combo.AddRange(instrumentsPlayed.Skip(1));
                    return new PlayerSpec(new EquatableList<InstrumentRef>(combo), CombinedWithPrevious: i > 0);
                })
            .ToList();

        // a line of one unnumbered player with a quantity above one, outside the strings family,
        // stands for that many identical players
        bool duplicates = line.Family != StringsFamily && line.Quantity > 1 && specs.Count == 1 &&
                          specs[0].Instruments.Count == 1 &&
                          specs[0].Instruments.FirstOrDefault() is { InstrumentId: not null, Number: null };
        // For example, a wind line with Quantity 3 and one unnumbered, resolved instrument becomes
        // three equal specs; a string line, a numbered part or a doubled player stays as one spec.
        if (duplicates)
        {
            specs = Enumerable.Range(1, line.Quantity).Select(_ => specs[0] with { }).ToList();
        }

        return (specs, domain);
    }

    /// <summary>
    /// Resolution runs in order: the descriptor gives a designation, DesignatedUics may replace
    /// both instrument and designation, EquivalentUics applies only when the instrument is absent
    /// from the library, and the result is looked up by UIC. A missed lookup yields a name-only
    /// reference from the cleaned name, or "UIC n" when that is empty.
    /// </summary>
    private static InstrumentRef Instrument(
        ulong code, IReadOnlyDictionary<uint, InstrumentModel> byUic,
        string name, out PartDesignation designation)
    {
        uint instrumentId = UicBits.GetInstrumentId(code);
        designation = DescriptorDesignation(UicBits.GetDescriptorId(code));
        if (DesignatedUics.TryGetValue(instrumentId, out (uint Instrument, PartDesignation Part) folded))
        {
            instrumentId = folded.Instrument;
            designation = folded.Part;
        }
        if (!byUic.ContainsKey(instrumentId) && EquivalentUics.TryGetValue(instrumentId, out uint stand))
        {
            instrumentId = stand;
        }

        if (!byUic.TryGetValue(instrumentId, out InstrumentModel? inst))
        {
            string unknown = TranspositionRegex().Replace(PlacingRegex().Replace(name, ""), "").Trim();
            return new InstrumentRef(unknown.Length > 0 ? unknown : $"UIC {instrumentId}");
        }

        // The English default abbreviation wins, then any abbreviation, then the first name, then
        // "UIC n".
        InstrumentAbbreviationModel? abb = inst.Abbreviations.FirstOrDefault(a => a.Culture == "en" && a.IsDefault)
                                           ?? inst.Abbreviations.FirstOrDefault();
        string abbName = abb?.Name ?? inst.Names.FirstOrDefault()?.Name ?? $"UIC {instrumentId}";

        // a part number in the UIC, when present, numbers the player
        InstrumentRef player = InstrumentRef.Abbreviation(abbName, inst.Id);
        // Only a positive number is applied, so a code without a part number leaves the reference
        // unnumbered.
        int number = UicBits.GetNumber(code);
        return number > 0 ? player.WithNumber(number) : player;
    }

    /// <summary>
    /// Only a non-zero descriptor that names a defined PartDesignation is taken; any other value
    /// gives None.
    /// </summary>
    private static PartDesignation DescriptorDesignation(uint descriptor) =>
        descriptor != 0 && Enum.IsDefined(typeof(PartDesignation), (int)descriptor)
            ? (PartDesignation)descriptor
            : PartDesignation.None;

    [GeneratedRegex(@"^\s*\[[^\]]*\]\s*")] private static partial Regex PlacingRegex();

    /// <summary>
    /// The lookbehind requires a digit before " in", and the optional group also matches a pair of
    /// keys such as "in Bb &amp; A".
    /// </summary>
    [GeneratedRegex(@"(?<=\d)\s+in\s+[A-G][b#]?(?:\s*&\s*[A-G][b#]?)?\s*$")]
    private static partial Regex TranspositionRegex();

    /// <summary>
    /// Family numbers are compared with ZinfoniaUicLine.Family, and domain numbers with
    /// UicBits.GetDomainId of a code.
    /// </summary>
    private const int ScoresFamily = 1;
    private const int VocalFamily = 2;
    private const int StringsFamily = 6;
    private const uint SoloDomain = 2;
    private const uint OffStageDomain = 4;
}
