/*
 * Builds and serves the word lists a scheme's segments are matched against. LoadAsync walks the
 * scheme's segments once: it gathers keyword sources and digit slots, drops any that point at a
 * section missing from the enabled set, then asks the instruments and sections services for the
 * words and freezes them into three dictionaries. After loading, the instance is only read.
 * Resolve serves keyword sources and WordsFor serves digit slots, and both filter out blank words
 * when asked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using rallezo.Services.InstrumentationParsing.Segments;
using rallezo.Services.InstrumentsAndSections;

namespace rallezo.Services.InstrumentationParsing.Engine;

/// <summary>
/// The loaded vocabulary a <see cref="ParsingSegmentMatcher"/> matches against: the
/// classification keywords (instrument / group / section / verb abbreviations) plus
/// every known word for each shared digit group. It holds the plain word lists rather than
/// the instrument/section abbreviation models.
/// </summary>
public sealed class InstrumentationVocabulary
{
    /// <summary>
    /// Keyed by section id, holding every instrument abbreviation name in that section; only
    /// sections named by an enabled InstrumentAbbreviations source get an entry.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, IReadOnlyList<string>> _instrumentAbbreviations;
    private readonly IReadOnlyDictionary<Guid, IReadOnlyList<string>> _sectionAbbreviations;
    /// <summary>
    /// One entry per distinct slot the scheme uses, already ordered so preferred words come first.
    /// </summary>
    private readonly IReadOnlyDictionary<DigitSlot, IReadOnlyList<string>> _slotWords;

    public InstrumentationVocabulary(
        IReadOnlyDictionary<Guid, IReadOnlyList<string>> instrumentAbbreviations,
        IReadOnlyDictionary<Guid, IReadOnlyList<string>> sectionAbbreviations,
        IReadOnlyDictionary<DigitSlot, IReadOnlyList<string>>? slotWords = null)
    {
        _instrumentAbbreviations = instrumentAbbreviations;
        _sectionAbbreviations = sectionAbbreviations;
        // A null argument becomes an empty map, so WordsFor returns an empty list instead of
        // failing when no slot words were supplied.
        _slotWords = slotWords
            ?? new Dictionary<DigitSlot, IReadOnlyList<string>>();
    }

    /// <summary>
    /// Builds the vocabulary for a scheme: loads the abbreviation sets for the sections its
    /// keyword sources reference (restricted to <paramref name="enabledSectionIds"/> when
    /// given, so a disabled section contributes no keywords, while literal keywords
    /// load regardless), plus the word list for each shared digit group the scheme uses.
    /// </summary>
    public static async Task<InstrumentationVocabulary> LoadAsync(
        ParsingSchemeDefinition scheme, IInstrumentsService instrumentsService, ISectionsService sectionsService, IReadOnlySet<Guid>? enabledSectionIds = null)
    {
        // A null set means no restriction, so every section counts as enabled; a non-null set
        // disables any section it doesn't contain.
        static bool IsEnabled(Guid sectionId, IReadOnlySet<Guid>? enabledSectionIds) =>
            enabledSectionIds?.Contains(sectionId) ?? true;

        // Returns the section's abbreviations, shortest first, only when all of them belong to one
        // instrument. Two instruments, or no abbreviations at all (a distinct count of 0), give an
        // empty sequence.
        static IEnumerable<string> SoleInstrumentWords(Guid sectionId, IInstrumentsService instrumentsService)
        {
            // Materialised because the result is enumerated twice, once for the count and once for
            // the names.
            var sectionInstrumentAbbreviations = instrumentsService.GetAbbreviationsBySectionId(sectionId).ToArray();
            return sectionInstrumentAbbreviations.Select(a => a.Instrument.Id).Distinct().Count() == 1
                ? sectionInstrumentAbbreviations.OrderBy(a => a.Name.Length).Select(a => a.Name)
                : Array.Empty<string>();
        }

        // The scheme's build-time keyword sources. Each source names the section whose
        // abbreviation vocabulary it draws from; a source pointing at a disabled section
        // doesn't load. Literal sources carry their own text and load unconditionally.
        var sources = scheme.Segments
            .SelectMany(s => s.Locator.Keywords ?? [])
            .Where(s => s.Kind == KeywordSourceKind.Literal || IsEnabled(s.SectionId, enabledSectionIds))
            .ToArray();

        var instrumentAbbreviations = new Dictionary<Guid, IReadOnlyList<string>>();
        // Distinct makes a section that several segments reference load only once.
        foreach (var sectionId in sources.Where(s => s.Kind == KeywordSourceKind.InstrumentAbbreviations).Select(s => s.SectionId).Distinct())
            instrumentAbbreviations[sectionId] = instrumentsService.GetAbbreviationsBySectionId(sectionId).Select(a => a.Name).ToArray();

        var sectionAbbreviations = new Dictionary<Guid, IReadOnlyList<string>>();
        // Each section is awaited in turn, so these service calls run one after another.
        foreach (var sectionId in sources.Where(s => s.Kind == KeywordSourceKind.SectionAbbreviations).Select(s => s.SectionId).Distinct())
            sectionAbbreviations[sectionId] = (await sectionsService.GetSectionAbbreviationsBySectionId(sectionId)).ToArray();

        // The vocabulary for each shared digit group the scheme uses: the words naming the
        // instrument a group holds (for an instrument group) or the section words
        // (e.g. "LIVING") for a group holding a section's abbreviations.
        var slots = scheme.Segments
            .Select(s => s.Options)
            .OfType<DigitVectorOptions>()
            .SelectMany(o => o.Groups.SelectMany(g => g).Concat(o.Extras ?? Array.Empty<DigitSlot>()))
            .Where(slot => IsEnabled(slot.SectionId, enabledSectionIds))
            .Distinct()
            .ToArray();
        var slotWords = new Dictionary<DigitSlot, IReadOnlyList<string>>();
        // With no slots, the full abbreviation list is never fetched.
        if (slots.Length > 0)
        {
            // Fetched once and filtered per slot, rather than making one service call per
            // instrument.
            var abbreviations = instrumentsService.GetAbbreviations().ToArray();
            foreach (var slot in slots)
            {
                if (slot.InstrumentId is { } instrumentId)
                {
                    // The default English abbreviation comes first, then the other English ones,
                    // then every other culture. The sort is stable, so each tier keeps the
                    // service's order. The case-insensitive Distinct keeps the first spelling it
                    // sees, so an English "Vln" hides a later "VLN" from another culture.
                    slotWords[slot] = abbreviations
                        .Where(a => a.Instrument.Id == instrumentId)
                        .OrderByDescending(a => a.Culture == "en" && a.IsDefault)
                        .ThenByDescending(a => a.Culture == "en")
                        .Select(a => a.Name)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
                else
                {
                    // A section group holds the section's abbreviations, shortest first,
                    // followed by the abbreviations of the section's instrument when the
                    // section holds exactly one instrument.
                    slotWords[slot] = (await sectionsService.GetSectionAbbreviationsBySectionId(
                            slot.SectionId)).OrderBy(a => a.Length)
                        .Concat(SoleInstrumentWords(slot.SectionId, instrumentsService))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
            }
        }

        return new InstrumentationVocabulary(instrumentAbbreviations, sectionAbbreviations, slotWords);
    }

    /// <summary>The vocabulary for a shared digit group — the words its positions draw
    /// (the instrument-group words or the section words); empty when the scheme uses the
    /// group but none loaded.</summary>
    public IReadOnlyList<string> WordsFor(DigitSlot slot)
        => _slotWords.GetValueOrDefault(slot, Array.Empty<string>())
            .Where(static w => !string.IsNullOrWhiteSpace(w))
            .ToArray();

    /// <summary>The words a classification group's source draws.</summary>
    public IEnumerable<string> Resolve(KeywordSource source)
    {
        // Unknown section ids and an unknown kind give an empty list. A literal source yields its
        // text alone, or nothing when the literal is null.
        IReadOnlyList<string> words = source.Kind switch
        {
            KeywordSourceKind.InstrumentAbbreviations =>
                _instrumentAbbreviations.GetValueOrDefault(source.SectionId) ?? Array.Empty<string>(),
            KeywordSourceKind.SectionAbbreviations =>
                _sectionAbbreviations.GetValueOrDefault(source.SectionId) ?? Array.Empty<string>(),
            KeywordSourceKind.Literal => source.Literal is { } literal ? new[] { literal } : Array.Empty<string>(),
            _ => Array.Empty<string>()
        };

        // Enumeration is deferred and a word must reach MinLength: with MinLength 3, "Vl" is
        // dropped and "Vln" is kept.
        return words.Where(w => !string.IsNullOrWhiteSpace(w) && w.Length >= source.MinLength);
    }

    /// <summary>An empty vocabulary (no keywords).</summary>
    public static InstrumentationVocabulary Empty { get; } = new(
        new Dictionary<Guid, IReadOnlyList<string>>(),
        new Dictionary<Guid, IReadOnlyList<string>>());
}
