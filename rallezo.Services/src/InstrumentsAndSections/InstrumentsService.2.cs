/*
 * Reads and writes instrument records through Entity Framework Core, and each method opens its own
 * short-lived context from the factory. Loading projects instruments, with their names,
 * abbreviations, section and family, into model objects ordered by display index. Saving works as
 * a sync. Instruments missing from the incoming models are deleted first, then the rest are
 * updated or inserted. Each instrument's abbreviations and names are then synced through separate
 * contexts. Lookup helpers find a section from a name or abbreviation, and build case-insensitive
 * maps between abbreviations and names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace rallezo.Services.InstrumentsAndSections;

using Domain;
using Models;

public class InstrumentsService : IInstrumentsService
{
	/// <summary>
	/// Only the factory is kept; no context outlives a single method call.
	/// </summary>
	private IDbContextFactory<ApplicationDbContext> _contextFactory;
	private ILogger<InstrumentsService> _logger;

	public InstrumentsService(IDbContextFactory<ApplicationDbContext> contextFactory, ILogger<InstrumentsService> logger)
	{
		_contextFactory = contextFactory;
		_logger = logger;
	}
	
	/// <summary>
	/// A null sectionId returns every instrument; otherwise only instruments whose SectionId equals
	/// it are returned.
	/// </summary>
	public async Task<IEnumerable<InstrumentModel>> LoadInstrumentsAsync(Guid? sectionId = null)
	{
		using var context = _contextFactory.CreateDbContext();
		IQueryable<Domain.Entities.Instrument> instruments = context.Instruments
			.Include(i => i.Names)
			.Include(i => i.Abbreviations)
			.Include(i => i.Section)
			.ThenInclude(s => s.SectionNames)
			.Include(i => i.Family)
			.ThenInclude(f => f.Names)
			.Where(i => sectionId == null || i.SectionId == sectionId);
		// The Select projection decides what related data is read. Each abbreviation and name gets
		// an InstrumentModel carrying only the instrument Id as a back-reference. ToArrayAsync
		// runs the query before the context is disposed.
		return await instruments
			.OrderBy(i => i.DisplayIndex)
			.Select(i => new InstrumentModel(i.Id)
			{
				DisplayIndex = i.DisplayIndex,
				Family = new InstrumentFamilyModel(i.Family.Id)
				{
					Name = i.Family.Name,
					Names = i.Family.Names.Select(n => new InstrumentFamilyNameModel(n.Id)
					{
						Name = n.Name,
						Culture = n.Culture,
						IsDefault = n.IsDefault
					})
				},
				Section = new InstrumentSectionModel(i.Section.Id)
				{
					Name = i.Section.Name,
					Names = i.Section.SectionNames.Select(n => new InstrumentSectionNameModel(n.Id)
					{
						Culture = n.Culture,
						IsDefault = n.IsDefault,
						Name = n.Name
					}),
				},
				Abbreviations = i.Abbreviations.Select(a => new InstrumentAbbreviationModel(a.Id)
				{
					Culture = a.Culture,
					IsDefault = a.IsDefault,
					Name = a.Name,
					Instrument = new InstrumentModel(i.Id)
				}),
				Names = i.Names.Select(n => new InstrumentNameModel(n.Id)
				{
					Name = n.Name,
					IsDefault = n.IsDefault,
					Culture = n.Culture,
					IsPlural = n.IsPlural,
					Instrument = new InstrumentModel(i.Id)
				}),
				UIC = i.UIC
			}).ToArrayAsync();
	}

	/// <summary>
	/// The models are treated as the complete set, so an empty sequence deletes every instrument.
	/// </summary>
	public async Task SaveInstrumentsAsync(IEnumerable<InstrumentModel> instrumentModels)
	{
		using var context = _contextFactory.CreateDbContext();
		var instruments = context.Instruments.ToList();
		// This filter is deferred and re-scans instrumentModels for each stored instrument when
		// RemoveRange enumerates it.
		var instrumentsToDelete = instruments.Where(i => !instrumentModels.Any(m => m.Id == i.Id));
		context.Instruments.RemoveRange(instrumentsToDelete);
		await context.SaveChangesAsync();
		
		// The list is reloaded after the delete is saved, so lookups below only see rows that
		// still exist.
		instruments = context.Instruments.ToList();
		foreach (var instrumentModel in instrumentModels)
		{
			var instrument = instruments
				.FirstOrDefault(p => p.Id == instrumentModel.Id);
			
			// A model whose Id is not stored becomes a new instrument that keeps the model's Id.
			if (instrument is null)
			{
				instrument = new Domain.Entities.Instrument()
				{
					Id = instrumentModel.Id,
				};
				context.Instruments.Add(instrument);
			}

			// Instruments are populated one after another on the same context.
			await PopulateInstrument(context, instrument, instrumentModel);
		}
		
		await context.SaveChangesAsync();
	}

	/// <summary>
	/// Model Family and Section must be non-null, since their Ids become the foreign keys.
	/// </summary>
	private async Task PopulateInstrument(ApplicationDbContext context, Domain.Entities.Instrument instrument, InstrumentModel instrumentModel)
	{
		instrument.DisplayIndex = instrumentModel.DisplayIndex;
		instrument.FamilyId = instrumentModel.Family.Id;
		instrument.SectionId = instrumentModel.Section.Id;
		instrument.UIC = instrumentModel.UIC;
		
		// This save writes the instrument row before the child syncs run, because they use their
		// own contexts and insert rows that reference it.
		await context.SaveChangesAsync();
		
		await SaveAbbreviationsAsync(instrumentModel.Abbreviations, instrument.Id);
		await SaveInstrumentNamesAsync(instrumentModel.Names, instrument.Id);
		
		await context.SaveChangesAsync();
	}
	
	/// <summary>
	/// Syncs one instrument's abbreviations. For example, if stored rows are A and B and the models
	/// are B and C, A is deleted, B is updated and C is inserted. Rows of other instruments are
	/// untouched because every query filters by instrumentId.
	/// </summary>
	public async Task SaveAbbreviationsAsync(IEnumerable<InstrumentAbbreviationModel> abbreviationModels, Guid instrumentId)
	{
		using var context = _contextFactory.CreateDbContext();
		
		var abbreviations = context.InstrumentAbbreviations.Where(a => a.InstrumentId == instrumentId).ToList();
		var abbreviationsToDelete = abbreviations.Where(a => !abbreviationModels.Any(m => m.Id == a.Id));
		
		context.InstrumentAbbreviations
			.RemoveRange(abbreviationsToDelete);
		
		await context.SaveChangesAsync();
		
		abbreviations = context.InstrumentAbbreviations.Where(a => a.InstrumentId == instrumentId).ToList();
		
		foreach (var abbreviationModel in abbreviationModels)
		{
			var abbreviation = abbreviations
				.FirstOrDefault(a => a.Id == abbreviationModel.Id);
			
			if (abbreviation is null)
			{
				abbreviation = new Domain.Entities.InstrumentAbbreviation()
				{
					Id = abbreviationModel.Id,
				};
				context.InstrumentAbbreviations.Add(abbreviation);
			}

			// The owner comes from the instrumentId parameter, not from the model's Instrument
			// property.
			abbreviation.InstrumentId = instrumentId;
			abbreviation.Name = abbreviationModel.Name;
			abbreviation.Culture = abbreviationModel.Culture;
			abbreviation.IsDefault = abbreviationModel.IsDefault;

		}
		
		await context.SaveChangesAsync();
	}

	/// <summary>
	/// Upserts a single abbreviation found by Id across all instruments. Its owner is set from
	/// abbreviationModel.Instrument, which must be non-null, so an existing row can move to another
	/// instrument.
	/// </summary>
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
		
		abbreviation.InstrumentId = abbreviationModel.Instrument.Id;
		abbreviation.Name = abbreviationModel.Name;
		abbreviation.Culture = abbreviationModel.Culture;
		abbreviation.IsDefault = abbreviationModel.IsDefault;

		await context.SaveChangesAsync();
	}
	
	/// <summary>
	/// Same delete-then-upsert sync as SaveAbbreviationsAsync, applied to names and also copying
	/// IsPlural.
	/// </summary>
	public async Task SaveInstrumentNamesAsync(IEnumerable<InstrumentNameModel> instrumentNameModels, Guid instrumentId)
	{
		using var context = _contextFactory.CreateDbContext();
		
		var instrumentNames = context.InstrumentNames.Where(a => a.InstrumentId == instrumentId).ToList();
		var instrumentNamesToDelete = instrumentNames.Where(a => !instrumentNameModels.Any(m => m.Id == a.Id));
		
		context.InstrumentNames.RemoveRange(instrumentNamesToDelete);
		
		await context.SaveChangesAsync();
		
		instrumentNames = context.InstrumentNames.Where(a => a.InstrumentId == instrumentId).ToList();
		
		foreach (var instrumentNameModel in instrumentNameModels)
		{
			var instrumentName = instrumentNames
				.FirstOrDefault(a => a.Id == instrumentNameModel.Id);
			
			if (instrumentName is null)
			{
				instrumentName = new Domain.Entities.InstrumentName()
				{
					Id = instrumentNameModel.Id
				};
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
	
	public async Task SaveInstrumentNameAsync(InstrumentNameModel instrumentNameModel, Guid instrumentId)
	{
		using var context = _contextFactory.CreateDbContext();
		
		var instrumentName = context.InstrumentNames.FirstOrDefault(a => a.Id == instrumentNameModel.Id);
			
		// A name not found here is created and added to the context, so SaveChangesAsync
		// inserts it under the given instrument.
		if (instrumentName is null)
		{
			instrumentName = new Domain.Entities.InstrumentName()
			{
				Id = instrumentNameModel.Id
			};
			context.InstrumentNames.Add(instrumentName);
		}

		// The owner is overwritten even for an existing name, so a name can be reassigned to
		// another instrument.
		instrumentName.InstrumentId = instrumentId;
		instrumentName.Name = instrumentNameModel.Name;
		instrumentName.Culture = instrumentNameModel.Culture;
		instrumentName.IsDefault = instrumentNameModel.IsDefault;
		instrumentName.IsPlural = instrumentNameModel.IsPlural;
		
		await context.SaveChangesAsync();
	}

	public int GetMaxInstrumentDisplayIndex()
	{
		using var context = _contextFactory.CreateDbContext();
		// With no rows or only null display indexes, Max yields null and the method returns 0.
		return context.Instruments.Max(i => i.DisplayIndex) ?? 0;
	}

	/// <summary>
	/// The input is used as a SQL LIKE pattern, so % and _ act as wildcards, and case matching
	/// follows the database collation. The query has no ordering, so when several instruments
	/// match, which one's SectionId comes back is not fixed. When none match, the default of
	/// SectionId is returned.
	/// </summary>
	public async Task<Guid?> GetSectionIdByAbbreviationOrInstrumentName(string abbreviationOrInstrumentName)
	{
		using var context = _contextFactory.CreateDbContext();
		return await context
			.Instruments
			.Where(i => i.Names.Any(n => EF.Functions.Like(n.Name, abbreviationOrInstrumentName)) || 
						i.Abbreviations.Any(a => EF.Functions.Like(a.Name, abbreviationOrInstrumentName)))
			.Select(i => i.SectionId).FirstOrDefaultAsync();
	}
	
	public async Task<Dictionary<string, string>> GetInstrumentNameByAbbreviations()
	{
		using var context = _contextFactory.CreateDbContext();

		// This produces one pair per abbreviation, each holding the owning instrument's default
		// English name.
		var pairs = await context.Instruments
			.SelectMany(i => i.Abbreviations,
						(i, a) => new 
						{ 
							InstrumentName = i.Names.First(n => n.IsDefault && n.Culture == "en").Name,
							Abbreviation = a.Name 
						})
			.ToArrayAsync();

		// Grouping ignores case and keeps the first pair, so abbreviations that differ only in
		// case do not make ToDictionary throw on a duplicate key.
		return pairs
			.GroupBy(x => x.Abbreviation, StringComparer.OrdinalIgnoreCase)
			.Select(g => g.First())
			.ToDictionary(
				i => i.Abbreviation,
				i => i.InstrumentName,
				StringComparer.OrdinalIgnoreCase
			);
	}

	public async Task<Dictionary<string, string>> GetAbbreviationByInstrumentNames()
	{
		using var context = _contextFactory.CreateDbContext();

		// This mirrors the abbreviation map, producing one pair per name together with the
		// instrument's default English abbreviation.
		var pairs = await context.Instruments
			.SelectMany(i => i.Names,
				(i, n) => new 
				{ 
					Abbreviation = i.Abbreviations.First(a => a.IsDefault && a.Culture == "en").Name,
					InstrumentName = n.Name
				})
			.ToArrayAsync();

		// Names that differ only in case collapse to the first pair, and lookups ignore case too.
		return pairs
			.GroupBy(x => x.InstrumentName, StringComparer.OrdinalIgnoreCase)
			.Select(g => g.First())
			.ToDictionary(
				i => i.InstrumentName,
				i => i.Abbreviation,
				StringComparer.OrdinalIgnoreCase
			);
	}
}
