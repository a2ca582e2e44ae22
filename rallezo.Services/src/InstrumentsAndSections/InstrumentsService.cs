/*
 * Reads and writes instruments and their names, abbreviations and section memberships, and builds
 * lookups from abbreviation to name and from name to abbreviation. Every public method opens its
 * own short-lived context from the factory, so no tracked state is shared between calls. Saving
 * works top-down: SaveInstrumentsAsync removes instruments missing from the input, then
 * PopulateInstrument writes each instrument's fields and memberships and hands names and
 * abbreviations to SaveInstrumentNamesAsync and SaveAbbreviationsAsync, which use their own
 * contexts. Memberships are reduced to one section per ensemble before they are written, and
 * built-in memberships are never removed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Infrastructure.Extensions;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentsAndSections.Models;

namespace rallezo.Services.InstrumentsAndSections;

/// <summary>
/// Holds only the context factory and logger, both set once in the constructor, so an instance
/// carries no per-call state.
/// </summary>
public class InstrumentsService : IInstrumentsService
{
    private IDbContextFactory<ApplicationDbContext> _contextFactory;
    private ILogger<InstrumentsService> _logger;

    public InstrumentsService(IDbContextFactory<ApplicationDbContext> contextFactory, ILogger<InstrumentsService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>
    /// With no section given, returns every instrument; otherwise only instruments with a
    /// membership in that section. The results are untracked projections, so editing them changes
    /// nothing in the database until they are passed back to SaveInstrumentsAsync.
    /// </summary>
    public async Task<IEnumerable<InstrumentModel>> LoadInstrumentsAsync(Guid? sectionId = null)
    {
        using var context = _contextFactory.CreateDbContext();

        IQueryable<Instrument> query = context.Instruments.AsNoTracking();
        if (sectionId is not null)
            query = query.Where(i => i.Memberships.Any(m => m.SectionId == sectionId));

        // Each membership carries its section's ensemble, read through the section navigation, so
        // callers can group memberships by ensemble without a second query; AsSplitQuery loads the
        // names, abbreviations and memberships in separate SQL queries instead of one wide join.
        return await query
            .Select(i => new InstrumentModel
            {
                Id = i.Id,
                UIC = i.UIC,
                Family = new FamilyModel
                {
                    Id = i.FamilyId,
                    Names = i.Family!.Names.Select(n => new FamilyNameModel(n.Id, n.Name, n.Culture, n.IsDefault, n.IsPlural))
                        .ToList().ToObservableCollection(),
                },
                Names = i.Names.Select(n => new InstrumentNameModel
                {
                    Id = n.Id,
                    Name = n.Name,
                    Culture = n.Culture,
                    IsDefault = n.IsDefault,
                    IsPlural = n.IsPlural,
                }).ToList().ToObservableCollection(),
                Abbreviations = i.Abbreviations.Select(ia => new InstrumentAbbreviationModel
                {
                    Id = ia.Id,
                    Name = ia.Name,
                    Culture = ia.Culture,
                    IsDefault = ia.IsDefault,
                }).ToList().ToObservableCollection(),
                Memberships = i.Memberships.Select(m => new InstrumentMembershipModel(
                    m.SectionId,
                    m.IsBuiltIn,
                    m.Section.EnsembleId)).ToList()
            })
            .AsSplitQuery()
            .ToArrayAsync();
    }

    /// <summary>
    /// Treats the input as the complete set: any stored instrument whose Id is absent from it is
    /// deleted, and an empty input deletes every instrument.
    /// </summary>
    public async Task SaveInstrumentsAsync(IEnumerable<InstrumentModel> instrumentModels)
    {
        using var context = _contextFactory.CreateDbContext();

        var instruments = context.Instruments.ToList();
        // Deferred, so the comparison against the input runs when RemoveRange enumerates it.
        var instrumentsToDelete = instruments.Where(i => !instrumentModels.Any(m => m.Id == i.Id));

        context.Instruments.RemoveRange(instrumentsToDelete);
        await context.SaveChangesAsync();

        // Read again after the deletes are committed, so only surviving rows are matched against
        // the input.
        instruments = context.Instruments.ToList();

        // Resolve every section's ensemble and display index once, so a membership whose
        // section is gone is rejected rather than saved.
        await context.SectionInstruments.LoadAsync();
        // Only sections that exist appear here, and PopulateInstrument drops any membership whose
        // section is missing from this map. The SectionInstruments rows loaded just above fill the
        // context's local view, which MembershipsOf reads.
        var sections = await context.Sections.ToDictionaryAsync(
            s => s.Id,
            s => (s.EnsembleId, s.SectionDisplayIndex));

        foreach (var instrumentModel in instrumentModels)
        {
            // Matching is by Id only; an input Id with no stored row creates a new instrument with
            // that same Id.
            var instrument = instruments.FirstOrDefault(p => p.Id == instrumentModel.Id);
            if (instrument is null)
            {
                instrument = new Instrument { Id = instrumentModel.Id };
                context.Instruments.Add(instrument);
            }

            // Instruments are processed one at a time, and each call commits its own changes, so a
            // failure partway leaves the earlier instruments saved.
            await PopulateInstrument(context, instrument, instrumentModel, sections);
        }

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Writes one instrument's family and UIC, then its memberships, then its abbreviations and
    /// names. The model's Family must be set, because its Id is read without a null check.
    /// </summary>
    private async Task PopulateInstrument(ApplicationDbContext context, Instrument instrument, InstrumentModel instrumentModel,
        IReadOnlyDictionary<Guid, (Guid EnsembleId, int SectionDisplayIndex)> sections)
    {
        // A membership is kept only where it names a real section.
        var memberships = instrumentModel.Memberships?
            .Where(m => sections.ContainsKey(m.SectionId))
            .ToList();

        instrument.FamilyId   = instrumentModel.Family.Id;
        instrument.UIC        = instrumentModel.UIC;
        // Commits the instrument before its memberships, abbreviations and names are written.
        // SaveAbbreviationsAsync and SaveInstrumentNamesAsync open their own contexts, so the
        // instrument row must already be in the database when they write rows referring to it.
        await context.SaveChangesAsync();

        // A null Memberships list leaves the stored memberships untouched, while an empty list
        // removes every membership that is not built-in.
        if (memberships is not null)
        {
            // Read from the local view filled in SaveInstrumentsAsync, so memberships added or
            // removed earlier in this same save are taken into account.
            var existing = MembershipsOf(context, instrument.Id);
            memberships  = OnePerEnsemble(instrumentModel, memberships, existing, sections);

            // Built-in memberships are never removed, even when the model leaves them out.
            foreach (var removed in existing.Where(m => !m.IsBuiltIn && !memberships.Any(d => d.SectionId == m.SectionId)))
                context.SectionInstruments.Remove(removed);

            // Only sections the instrument is not already in are added, so an existing row is
            // never added twice.
            foreach (var added in memberships.Where(d => !existing.Any(m => m.SectionId == d.SectionId)))
                context.SectionInstruments.Add(new SectionInstrument { SectionId = added.SectionId, InstrumentId = instrument.Id });

            await context.SaveChangesAsync();
        }

        await SaveAbbreviationsAsync(instrumentModel.Abbreviations, instrument.Id);
        await SaveInstrumentNamesAsync(instrumentModel.Names, instrument.Id);

        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Reduces an instrument's memberships to one section per ensemble. Within an ensemble a built-in section
    /// is preferred, then the section with the lowest display index; a membership that is not built-in is
    /// dropped from any ensemble in which the instrument already has a built-in section.
    /// </summary>
    private List<InstrumentMembershipModel> OnePerEnsemble(
        InstrumentModel instrument,
        List<InstrumentMembershipModel> memberships,
        List<SectionInstrument> existing,
        IReadOnlyDictionary<Guid, (Guid EnsembleId, int SectionDisplayIndex)> sections)
    {
        // Only built-in memberships already stored count here; a model membership flagged as
        // built-in does not.
        var builtIn = existing.Where(m => m.IsBuiltIn).Select(m => m.SectionId).ToHashSet();

        // For example, suppose the model asks for section A (ensemble E1, display index 3),
        // section B (E1, index 1) and section C (E2, index 2), and A is already built-in. The E1
        // group sorts A first, because built-in beats the lower index, so A is kept. C is kept for
        // E2.
        var kept = memberships
            .GroupBy(m => sections[m.SectionId].EnsembleId)
            .Select(ensemble => ensemble
                .OrderByDescending(m => builtIn.Contains(m.SectionId))
                .ThenBy(m => sections[m.SectionId].SectionDisplayIndex)
                .First())
            .ToList();

        // If the model asks only for B while A is already built-in in E1, the grouping keeps B,
        // but this step removes it, because E1 already has a built-in section. A itself survives
        // because the removal loop in PopulateInstrument skips built-in rows.
        kept.RemoveAll(m => !builtIn.Contains(m.SectionId) &&
            builtIn.Any(b => sections.TryGetValue(b, out var other) && other.EnsembleId == sections[m.SectionId].EnsembleId));

        // Also fires when a membership was dropped for clashing with a built-in section, since
        // that too makes the kept list shorter than the requested one.
        if (kept.Count < memberships.Count)
            _logger.LogWarning(
                "Instrument {InstrumentId} was in more than one section of an ensemble; kept one per ensemble.", instrument.Id);

        return kept;
    }

    /// <summary>The instrument's memberships as the context now holds them, unsaved changes included and deleted
    /// rows excluded. Read from the local view rather than queried, because a query would not see the unsaved
    /// changes.</summary>
    private static List<SectionInstrument> MembershipsOf(ApplicationDbContext context, Guid instrumentId) =>
        context.SectionInstruments.Local
            .Where(m => m.InstrumentId == instrumentId && context.Entry(m).State != EntityState.Deleted)
            .ToList();

	/// <summary>
	/// Returns every abbreviation, longest name first, each with its full instrument attached. All
	/// abbreviations of one instrument share the same InstrumentModel object.
	/// </summary>
	public IEnumerable<InstrumentAbbreviationModel> GetAbbreviations()
	{
		using var context = _contextFactory.CreateDbContext();
		var abbreviations = context.InstrumentAbbreviations
			.AsNoTracking()
			.OrderByDescending(a => a.Name.Length)
			.Select(a => new { a.Id, a.Name, a.Culture, a.IsDefault, a.InstrumentId })
			.ToList();

		// Keyed by instrument Id so that each abbreviation can find its instrument below. An
		// abbreviation whose InstrumentId is not among these keys would throw
		// KeyNotFoundException. The nested abbreviation models inside each instrument have no
		// Instrument set.
		var instruments = context.Instruments.AsNoTracking()
			.Select(i => new
			{
				i.Id,
				i.UIC,
				Names = i.Names.Select(n => new InstrumentNameModel
				{
					Id = n.Id,
					Name = n.Name,
					Culture = n.Culture,
					IsDefault = n.IsDefault,
					IsPlural = n.IsPlural,
				}).ToList(),
				Abbreviations = i.Abbreviations.Select(ia => new InstrumentAbbreviationModel
				{
					Id = ia.Id,
					Name = ia.Name,
					Culture = ia.Culture,
					IsDefault = ia.IsDefault,
				}).ToList(),
				Memberships = i.Memberships.Select(m => new InstrumentMembershipModel(
					m.SectionId,
					m.IsBuiltIn,
					m.Section.EnsembleId)).ToList()
			})
			.AsSplitQuery()
			.ToDictionary(i => i.Id, i => new InstrumentModel
			{
				Id = i.Id,
				UIC = i.UIC,
				Names = i.Names.ToObservableCollection(),
				Abbreviations = i.Abbreviations.ToObservableCollection(),
				Memberships = i.Memberships
			});

		// Materialize the abbreviations before resolving their instruments - a LINQ to Entities
		// provider cannot translate a dictionary lookup.
		return abbreviations.Select(a => new InstrumentAbbreviationModel
		{
			Id = a.Id,
			Name = a.Name,
			Instrument = instruments[a.InstrumentId],
			Culture = a.Culture,
			IsDefault = a.IsDefault,
		}).ToArray();
	}

	/// <summary>
	/// Same shape as GetAbbreviations, but limited to instruments with a membership in the given
	/// section; a section with no instruments yields an empty array.
	/// </summary>
	public IEnumerable<InstrumentAbbreviationModel> GetAbbreviationsBySectionId(Guid sectionId)
	{
		using var context = _contextFactory.CreateDbContext();
		var abbreviations = context.Instruments
			.Where(i => i.Memberships.Any(m => m.SectionId == sectionId))
			.SelectMany(i => i.Abbreviations)
			.AsNoTracking()
			.OrderByDescending(a => a.Name.Length)
			.Select(a => new { a.Id, a.Name, a.Culture, a.IsDefault, a.InstrumentId })
			.ToList();

		// Uses the same section filter as the abbreviation query above, so every abbreviation read
		// there has its instrument in this dictionary.
		var instruments = context.Instruments
			.Where(i => i.Memberships.Any(m => m.SectionId == sectionId))
			.AsNoTracking()
			.Select(i => new
			{
				i.Id,
				i.UIC,
				Names = i.Names.Select(n => new InstrumentNameModel
				{
					Id = n.Id,
					Name = n.Name,
					Culture = n.Culture,
					IsDefault = n.IsDefault,
					IsPlural = n.IsPlural,
				}).ToList(),
				Abbreviations = i.Abbreviations.Select(ia => new InstrumentAbbreviationModel
				{
					Id = ia.Id,
					Name = ia.Name,
					Culture = ia.Culture,
					IsDefault = ia.IsDefault,
				}).ToList(),
				Memberships = i.Memberships.Select(m => new InstrumentMembershipModel(
					m.SectionId,
					m.IsBuiltIn,
					m.Section.EnsembleId)).ToList()
			})
			.AsSplitQuery()
			.ToDictionary(i => i.Id, i => new InstrumentModel
			{
				Id = i.Id,
				UIC = i.UIC,
				Names = i.Names.ToObservableCollection(),
				Abbreviations = i.Abbreviations.ToObservableCollection(),
				Memberships = i.Memberships
			});

		return abbreviations.Select(a => new InstrumentAbbreviationModel
		{
			Id = a.Id,
			Name = a.Name,
			Instrument = instruments[a.InstrumentId],
			Culture = a.Culture,
			IsDefault = a.IsDefault,
		}).ToArray();
	}
	/// <summary>
	/// Replaces one instrument's abbreviations with the given set: stored rows whose Id is absent
	/// are deleted, matching Ids are updated, and new Ids are inserted. An empty input deletes all
	/// of them.
	/// </summary>
	public async Task SaveAbbreviationsAsync(IEnumerable<InstrumentAbbreviationModel> abbreviationModels, Guid instrumentId)
	{
		using var context = _contextFactory.CreateDbContext();
		// Only this instrument's rows are read, so an Id is matched only against abbreviations the
		// instrument already has.
		var abbreviations = context.InstrumentAbbreviations.Where(a => a.InstrumentId == instrumentId).ToList();
		var abbreviationsToDelete = abbreviations.Where(a => !abbreviationModels.Any(m => m.Id == a.Id));
		context.InstrumentAbbreviations.RemoveRange(abbreviationsToDelete);
		await context.SaveChangesAsync();

		// Read again after the deletes are committed, so updates only touch rows that still exist.
		abbreviations = context.InstrumentAbbreviations.Where(a => a.InstrumentId == instrumentId).ToList();

		foreach (var abbreviationModel in abbreviationModels)
		{
			var abbreviation = abbreviations.FirstOrDefault(a => a.Id == abbreviationModel.Id);
			if (abbreviation is null)
			{
				abbreviation = new InstrumentAbbreviation { Id = abbreviationModel.Id };
				context.InstrumentAbbreviations.Add(abbreviation);
			}

			// Set on existing rows too, so every row saved here ends up belonging to the given
			// instrument.
			abbreviation.InstrumentId = instrumentId;
			abbreviation.Name = abbreviationModel.Name;
			abbreviation.Culture = abbreviationModel.Culture;
			abbreviation.IsDefault = abbreviationModel.IsDefault;
		}

		await context.SaveChangesAsync();
	}

	public async Task SaveAbbreviationAsync(InstrumentAbbreviationModel abbreviationModel)
	{
		using var context = _contextFactory.CreateDbContext(); 
		var abbreviation = context.InstrumentAbbreviations.FirstOrDefault(a => a.Id == abbreviationModel.Id);
		if(abbreviation is null)
		{
			abbreviation = new Domain.Entities.InstrumentAbbreviation()
			{
				Id = abbreviationModel.Id,
			};
			context.InstrumentAbbreviations.Add(abbreviation);
		}
		
		// The abbreviation's instrument reference must be set; its Id becomes the foreign key.
		abbreviation.InstrumentId = abbreviationModel.Instrument.Id;
		abbreviation.Name = abbreviationModel.Name;
		abbreviation.Culture = abbreviationModel.Culture;
		abbreviation.IsDefault = abbreviationModel.IsDefault;

		await context.SaveChangesAsync();
	}

	/// <summary>
	/// Follows the same delete-then-update-or-insert pattern as SaveAbbreviationsAsync, for names
	/// instead of abbreviations.
	/// </summary>
	public async Task SaveInstrumentNamesAsync(IEnumerable<InstrumentNameModel> instrumentNameModels, Guid instrumentId)
	{
		using var context = _contextFactory.CreateDbContext();
		var instrumentNames = context.InstrumentNames.Where(a => a.InstrumentId == instrumentId).ToList();

		var instrumentNamesToDelete = instrumentNames.Where(a => !instrumentNameModels.Any(m => m.Id == a.Id));
		context.InstrumentNames.RemoveRange(instrumentNamesToDelete);
		await context.SaveChangesAsync();

		// Read again after the deletes are committed, so only rows that still exist are updated.
		instrumentNames = context.InstrumentNames.Where(a => a.InstrumentId == instrumentId).ToList();

		foreach (var instrumentNameModel in instrumentNameModels)
		{
			var instrumentName = instrumentNames.FirstOrDefault(a => a.Id == instrumentNameModel.Id);
			if (instrumentName is null)
			{
				instrumentName = new InstrumentName { Id = instrumentNameModel.Id };
				context.InstrumentNames.Add(instrumentName);
			}

			instrumentName.Name = instrumentNameModel.Name;
			instrumentName.InstrumentId = instrumentId;
			instrumentName.Culture = instrumentNameModel.Culture;
			instrumentName.IsDefault = instrumentNameModel.IsDefault;
			instrumentName.IsPlural = instrumentNameModel.IsPlural;
		}

		await context.SaveChangesAsync();
	}

	public async Task SaveInstrumentNameAsync(InstrumentNameModel instrumentNameModel)
	{
		using var context = _contextFactory.CreateDbContext();
		
		var instrumentName = context.InstrumentNames.FirstOrDefault(a => a.Id == instrumentNameModel.Id);
			
		// A name not found here is created but never added to the context, so SaveChangesAsync
		// inserts nothing for it; InstrumentId is also left unset in both cases.
		if (instrumentName is null)
			instrumentName = new Domain.Entities.InstrumentName()
			{
				Id = instrumentNameModel.Id
			};

		instrumentName.Name = instrumentNameModel.Name;
		instrumentName.Culture = instrumentNameModel.Culture;
		instrumentName.IsDefault = instrumentNameModel.IsDefault;
		instrumentName.IsPlural = instrumentNameModel.IsPlural;
		
		await context.SaveChangesAsync();
	}

    /// <summary>
    /// Groups every membership row by instrument. An instrument with no memberships has no key, and
    /// looking it up returns an empty sequence.
    /// </summary>
    public async Task<ILookup<Guid, Guid>> GetSectionIdsByInstrumentIdAsync()
    {
        using var context = _contextFactory.CreateDbContext();
        var memberships = await context.SectionInstruments
            .Select(m => new { m.InstrumentId, m.SectionId })
            .ToListAsync();

        return memberships.ToLookup(m => m.InstrumentId, m => m.SectionId);
    }

    /// <summary>Maps each abbreviation to its instrument's default English name. Where several instruments share
    /// an abbreviation, the one with the best placement tier for the given section and ensemble wins.</summary>
    public async Task<Dictionary<string, string>> GetInstrumentNameByAbbreviations(Guid? sectionId = null, Guid? ensembleId = null)
    {
        // Builds a lookup from abbreviation to default English name that ignores case.
        using var context = _contextFactory.CreateDbContext();

        var instruments = await ReadNamingLookupAsync(context);

        // Entries are sorted by tier before grouping, and GroupBy keeps that order within each
        // group, so First takes the lowest tier. For example, if "Vn" belongs to one instrument at
        // tier 0 and another at tier 2, the tier-0 name wins. Keys that differ only in case, such
        // as "vn" and "VN", merge into one entry. With no ensemble given, every tier is 0, so the
        // stable sort leaves query order in place and the first instrument read wins.
        return instruments
            .SelectMany(i => i.Abbreviations.Select(abbreviation =>   // several instruments may share one abbreviation - the best tier wins
                (Key: abbreviation, i.Name, Tier: TierOf(i.Memberships, sectionId, ensembleId))))
            .OrderBy(i => i.Tier)
            .GroupBy(i => i.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Maps each name to its instrument's default English abbreviation. Where several instruments share
    /// a name, the one with the best placement tier for the given section and ensemble wins.</summary>
    public async Task<Dictionary<string, string>> GetAbbreviationByInstrumentNames(Guid? sectionId = null, Guid? ensembleId = null)
    {
        // The mirror of GetInstrumentNameByAbbreviations: every name, plural forms included, maps
        // to its instrument's default English abbreviation.
        using var context = _contextFactory.CreateDbContext();

        var instruments = await ReadNamingLookupAsync(context);

        // Ties are settled the same way: the lowest tier wins, ties keep query order, and names
        // that differ only in case share one key.
        return instruments
            .SelectMany(i => i.Names.Select(name =>   // several instruments may share one name - the best tier wins
                (Key: name, i.Abbreviation, Tier: TierOf(i.Memberships, sectionId, ensembleId))))
            .OrderBy(i => i.Tier)
            .GroupBy(i => i.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Abbreviation, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Every instrument's default English name and abbreviation, all of its names and abbreviations,
    /// and its memberships, read in one query.</summary>
    private static Task<List<NamingLookupInstrument>> ReadNamingLookupAsync(ApplicationDbContext context) =>
        context.Instruments
            .AsNoTracking()
            .Select(i => new NamingLookupInstrument
            (
                i.Names.First(n => n.IsDefault && n.Culture == "en").Name,
                i.Abbreviations.First(a => a.IsDefault && a.Culture == "en").Name,
                i.Names.Select(n => n.Name).ToList(),
                i.Abbreviations.Select(a => a.Name).ToList(),
                i.Memberships.Select(m => new InstrumentMembershipModel(
                    m.SectionId,
                    m.IsBuiltIn,
                    m.Section.EnsembleId)).ToList()
            ))
            .AsSplitQuery()
            .ToListAsync();

    /// <summary>One instrument's naming as the lookups read it, with its memberships for the placement tier.</summary>
    private sealed record NamingLookupInstrument(
        string Name,
        string Abbreviation,
        List<string> Names,
        List<string> Abbreviations,
        List<InstrumentMembershipModel> Memberships);

    /// <summary>The placement tier of an instrument for the given section and ensemble. With no ensemble given,
    /// every instrument is one tier and the query's own order stands.</summary>
    private static int TierOf(
        IReadOnlyList<InstrumentMembershipModel> memberships,
        Guid? sectionId,
        Guid? ensembleId) =>
        ensembleId is { } e
            ? InstrumentPreference.Tier(memberships, sectionId ?? Guid.Empty, e)
            : 0;
}
