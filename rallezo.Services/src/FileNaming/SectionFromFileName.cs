/*
 * Resolves the instrument label of a PDF part to a section ID in one ensemble, using database
 * lookups on a context created for each call. FindAsync opens one context and hands it first to
 * the name lookup and then, only if that finds nothing, to the abbreviation lookup. Each lookup
 * queries labels that are prefixes of the part and keeps the longest one that ends at a word
 * boundary. A matched instrument is then mapped to its enabled section. If no instrument resolves,
 * the same prefix match is run against section labels.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;

namespace rallezo.Services.FileNaming;

/// <summary>
/// Resolves a per-instrument PDF file name back to the <see cref="Section"/> the
/// instrument belongs to in an ensemble.
/// </summary>
/// <remarks>
/// Only enabled sections of the given ensemble are considered. An instrument label
/// counts only when the instrument is a member of such a section.
/// </remarks>
public sealed class SectionFromFileName(IDbContextFactory<ApplicationDbContext> contextFactory)
{
    /// <summary>
    /// FindAsync creates a fresh context from this factory on every call, so no context is shared
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory = contextFactory;

    /// <summary>
    /// Resolves a local PDF file name to an enabled section of the given ensemble,
    /// or <see langword="null"/> when nothing in the file name matches the ensemble.
    /// Names are checked first: instrument names, then section names.
    /// Abbreviations are tried only when no name matches: instrument abbreviations,
    /// then section abbreviations.
    /// </summary>
    /// <param name="ensembleId">The ensemble the judge chose.</param>
    ///<param name="partInstruments">The name of the part file part without the numeric suffix or description (for example "Trumpet")</param>
    ///<param name="partAbbreviations">The abbreviation of the part file part (for example "Tp")</param>
    public async Task<Guid?> FindAsync(Guid ensembleId, string partInstruments, string partAbbreviations)
    {
        // Both lookups run one after the other on this context, which is disposed when FindAsync
        // returns.
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Check for name matches first
        var byName = await ByNameAsync(context, ensembleId, partInstruments);
        // Because of the null-coalescing, a name match always wins over an abbreviation match, and
        // abbreviations are queried only when names give null.
        return byName ?? await ByAbbreviationAsync(context, ensembleId, partAbbreviations);
    }

    /// <summary>
    /// Matches the instrument name, then the section name.
    /// </summary>
    private static async Task<Guid?> ByNameAsync(ApplicationDbContext context, Guid ensembleId, string partInstruments)
    {
        // A blank part returns null without querying, so FindAsync moves on to abbreviations.
        if (string.IsNullOrWhiteSpace(partInstruments)) return null;
        var part = partInstruments;
        // The stored label is used as the LIKE pattern, so the database returns labels that are
        // prefixes of the part, such as "Trump" and "Trumpet" for "Trumpet 2". Longest then
        // applies the word-boundary check in memory.
        var candidates = await context.InstrumentNames
            .Where(n => EF.Functions.Like(part, n.Name + "%")
                     && n.Instrument.Memberships.Any(m =>
                            m.Section.EnsembleId == ensembleId && m.Section.IsEnabled))
            .Select(n => new Candidate(n.Name, n.InstrumentId))
            .ToListAsync();
        // Longest returns null when no candidate passes. SectionOfAsync then returns null without
        // a query.
        var instrument = Longest(part, candidates);
        var section = await SectionOfAsync(context, ensembleId, instrument);
        // Section names are tried only when no instrument label resolves to a section.
        if (section is not null) return section;

        var sectionPart = partInstruments;
        var sections = await context.SectionNames
            .Where(n => n.Section.EnsembleId == ensembleId
                     && n.Section.IsEnabled
                     && EF.Functions.Like(partInstruments, n.Name + "%"))
            .Select(n => new Candidate(n.Name, n.SectionId))
            .ToListAsync();
        return Longest(sectionPart, sections);
    }

    /// <summary>
    /// Matches the instrument abbreviation, then the section abbreviation.
    /// </summary>
    private static async Task<Guid?> ByAbbreviationAsync(ApplicationDbContext context, Guid ensembleId, string partAbbreviations)
    {
        if (string.IsNullOrWhiteSpace(partAbbreviations)) return null;
        var abbreviation = partAbbreviations;
        // This mirrors the instrument-name query, with abbreviations as the prefix patterns.
        var candidates = await context.InstrumentAbbreviations
            .Where(a => EF.Functions.Like(abbreviation, a.Name + "%")
                     && a.Instrument.Memberships.Any(m =>
                            m.Section.EnsembleId == ensembleId && m.Section.IsEnabled))
            .Select(a => new Candidate(a.Name, a.InstrumentId))
            .ToListAsync();
        var instrument = Longest(abbreviation, candidates);
        var section = await SectionOfAsync(context, ensembleId, instrument);
        // Section abbreviations are tried only when no instrument abbreviation resolves to a
        // section.
        if (section is not null) return section;

        var sectionAbbreviation = partAbbreviations;
        var sections = await context.SectionAbbreviations
            .Where(a => a.Section.EnsembleId == ensembleId
                     && a.Section.IsEnabled
                     && EF.Functions.Like(partAbbreviations, a.Name + "%"))
            .Select(a => new Candidate(a.Name, a.SectionId))
            .ToListAsync();
        // Returns null when no section abbreviation fits, which makes FindAsync return null.
        return Longest(sectionAbbreviation, sections);
    }

    /// <summary>
    /// The candidate with the longest label that is followed in the part by the end
    /// or by a character that is not a letter.
    /// "Tp" matches "Tp2" but not "TpTrp", because the rest starts with a letter.
    /// </summary>
    private static Guid? Longest(string part, IEnumerable<Candidate> candidates) => candidates
        .Where(c => c.Name.Length > 0 && (part.Length == c.Name.Length || !char.IsLetter(part[c.Name.Length])))
        .OrderByDescending(c => c.Name.Length)
        .Select(c => (Guid?)c.Id)
        .FirstOrDefault();

    /// <summary>
    /// The enabled section of this ensemble containing the instrument.
    /// Ordered by display index in case the instrument belongs to more than one.
    /// </summary>
    private static async Task<Guid?> SectionOfAsync(ApplicationDbContext context, Guid ensembleId, Guid? instrumentId)
    {
        // A null instrument means nothing matched, so no query is made.
        if (instrumentId is null) return null;
        return await context.SectionInstruments
            .Where(m => m.InstrumentId == instrumentId 
                     && m.Section.EnsembleId == ensembleId 
                     && m.Section.IsEnabled)
            .OrderBy(m => m.Section.SectionDisplayIndex)
            .Select(m => (Guid?)m.SectionId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Represents a candidate by its label (Examples: "Tpt" "Cor" "Woodwind")
    /// and the ID of the instrument or section it belongs to.
    /// </summary>
    private sealed record Candidate(string Name, Guid Id);
}
