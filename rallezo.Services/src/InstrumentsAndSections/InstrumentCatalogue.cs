/*
 * Builds the entries and display names that the Instrumentation editor shows for a section, in a
 * given culture. The constructor reduces the supplied abbreviations to the distinct instruments
 * they belong to. ChoicesFor puts the section's own entry first. It then lists each instrument
 * with its stage from Classify, its localised name, the abbreviation chosen by Reference, and a
 * search text. DisplayName maps a parsed reference back to text, and falls back to the reference's
 * own abbreviation when no instrument matches. Reference and IsSafeInText keep suggested
 * abbreviations free of the characters in Marks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.InstrumentsAndSections;

/// <summary>One entry the Instrumentation editor offers: the section itself (no
/// instrument) or an instrument.</summary>
public sealed record InstrumentChoice(
    InstrumentChoiceStage Stage,
    InstrumentModel? Instrument,
    string Name,
    string Abbreviation,
    string SearchText)
{
    /// <summary>
    /// The section's own entry always has the SectionPart stage, so it always counts as suggested.
    /// </summary>
    public bool IsSuggested => Stage is InstrumentChoiceStage.SectionPart or InstrumentChoiceStage.ThisSection;
}

/// <summary>The instruments the Instrumentation editor suggests, in the language of a
/// loaded ensemble.</summary>
public sealed partial class InstrumentCatalogue
{
    private readonly IReadOnlyList<InstrumentModel> _instruments;
    private readonly ILookup<Guid, Guid> _sectionIdsByInstrumentId;

    public InstrumentCatalogue(
        IEnumerable<InstrumentAbbreviationModel> abbreviations,
        ILookup<Guid, Guid> sectionIdsByInstrumentId)
    {
        // An instrument with no abbreviation never enters the catalogue, because the list comes
        // only from the abbreviations. When several abbreviations share an instrument id, the
        // first one's model is kept.
        _instruments = abbreviations.Select(a => a.Instrument)
            .DistinctBy(i => i.Id)
            .ToArray();
        _sectionIdsByInstrumentId = sectionIdsByInstrumentId;
    }

    /// <summary>The section's own entry first, then the instruments in stage order and
    /// by name.</summary>
    public IReadOnlyList<InstrumentChoice> ChoicesFor(
        SectionModel section, IReadOnlyCollection<Guid> ensembleSectionIds, CultureInfo culture)
    {
        string sectionName = section.GetName(culture).Name;
        string sectionAbbreviation = section.GetAbbreviation(culture).Name;

        // Stages sort by their numeric enum values. Within a stage, names compare by the culture's
        // rules with case ignored.
        IOrderedEnumerable<InstrumentChoice> others = _instruments
            .Select(i =>
            {
                InstrumentRef abbreviation = Reference(i, culture);
                return new InstrumentChoice(
                    Classify(i, section, ensembleSectionIds),
                    i,
                    i.GetName(culture).Name,
                    abbreviation.Text,
                    string.Concat(i.Names.Select(n => n.Name + "\n").Concat(i.Abbreviations.Select(a => a.Name + "\n"))));
            })
            .OrderBy(c => c.Stage)
            .ThenBy(c => c.Name, StringComparer.Create(culture, true));

        // The section entry is added outside the sort, so it comes first whatever the stages of
        // the instruments are. Its null Instrument marks it as the section itself.
        List<InstrumentChoice> all = [new(InstrumentChoiceStage.SectionPart, null,
            sectionName, sectionAbbreviation, sectionName + " " + sectionAbbreviation)];
        all.AddRange(others);
        return all.AsReadOnly();
    }

    /// <summary>The display text a player's written instrument should get: the section's
    /// name for a numbered part, else the matching instrument's name, or the trimmed
    /// abbreviation.</summary>
    public string DisplayName(InstrumentRef reference, SectionModel section, CultureInfo culture)
    {
        // A numbered part shows the section's name, whatever instrument the reference names.
        if (reference.PartNumber is not null)
        {
            return section.GetName(culture).Name;
        }
        string abbreviation = reference.WithNumber(null).Text.Trim();
        // A known id looks for an exact match. Without an id, the first abbreviation match
        // ignoring case wins, ranked by InstrumentPreference.Tier for this section, lowest first.
        // An unknown id or no match leaves null, so the trimmed abbreviation is shown.
        InstrumentModel? instrument = reference.InstrumentId is Guid id
            ? _instruments.FirstOrDefault(i => i.Id == id)
            : _instruments.Where(i => i.Abbreviations.Any(a =>
                string.Equals(a.Name, abbreviation, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(i => InstrumentPreference.Tier(i, section)).FirstOrDefault();
        return instrument?.GetName(culture).Name ?? abbreviation;
    }

    /// <summary>The reference an instrument suggestion stands for: the first abbreviation an
    /// Instrumentation line can hold, preferring the culture's default, then the English
    /// default, then any default; otherwise the name without the marks.</summary>
    public static InstrumentRef Reference(InstrumentModel instrument, CultureInfo culture)
    {
        // Example for French: a default "fr" abbreviation comes first, then a default "en" one,
        // then any other default, then the rest. Ties keep their original order.
        IEnumerable<string> candidates = instrument.Abbreviations
            .OrderByDescending(a => a.Culture == culture.TwoLetterISOLanguageName && a.IsDefault)
            .ThenByDescending(a => a.Culture == "en" && a.IsDefault)
            .ThenByDescending(a => a.IsDefault)
            .Select(a => a.Name);
        // If every abbreviation fails IsSafeInText, for instance because each contains '.', the
        // localised name with the Marks characters removed is used instead.
        string abbreviation = candidates.FirstOrDefault(IsSafeInText)
            ?? new string(instrument.GetName(culture).Name.Where(
                c => !Marks.Contains(c)).ToArray());
        return InstrumentRef.Abbreviation(abbreviation, instrument.Id);
    }

    /// <summary>
    /// An instrument of the section itself, of another of the ensemble's sections, or of neither.
    /// </summary>
    private InstrumentChoiceStage Classify(
        InstrumentModel instrument, SectionModel section, IReadOnlyCollection<Guid> ensembleSectionIds)
    {
        IEnumerable<Guid> sectionIds = _sectionIdsByInstrumentId[instrument.Id];
        if (sectionIds.Contains(section.Id))
            return InstrumentChoiceStage.ThisSection;
        return sectionIds.Any(ensembleSectionIds.Contains)
            ? InstrumentChoiceStage.ThisEnsemble
            : InstrumentChoiceStage.Elsewhere;
    }

    /// <summary>
    /// This rejects blank text, any text that contains one of the Marks, a lone underscore once
    /// trimmed, and anything that parses as an int, such as "2".
    /// </summary>
    private static bool IsSafeInText(string abbreviation)
        => !string.IsNullOrWhiteSpace(abbreviation)
            && abbreviation.IndexOfAny(Marks) < 0
            && abbreviation.Trim() != "_"
            && !int.TryParse(abbreviation, out _);

    /// <summary>
    /// Used both to reject abbreviations and to strip characters from the fallback name.
    /// </summary>
    private static readonly char[] Marks = ['.', '/', '&', '@'];
}
