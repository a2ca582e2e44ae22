/*
 * Reads and stores an ensemble's shorthand choice, and test-reads sample text with it.
 * GetForEnsembleAsync first looks for a catalogue key stored on the ensemble, then for the
 * ensemble's default stored parsing scheme, and otherwise reports nothing chosen. SetAsync writes
 * the key and serialized matches and deletes every stored scheme of the ensemble in the same save,
 * so from then on the catalogue entry is what GetForEnsembleAsync finds. TryAsync loads a scheme,
 * builds its parse context and lets the engine explain the text. Each method opens its own
 * short-lived database context from the factory.
 */
using Microsoft.EntityFrameworkCore;

using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.BuiltInSchemes;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentationParsing.Persistence;
using rallezo.Services.InstrumentsAndSections;

namespace rallezo.Services.InstrumentationParsing.Shorthand;

public sealed class ShorthandService : IShorthandService
{
	private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
	private readonly IInstrumentationParsingSchemeService _schemes;
	private readonly IInstrumentsService _instrumentsService;
	private readonly ISectionsService _sectionsService;
	private readonly IInstrumentationParsingEngine _engine;

	public ShorthandService(IDbContextFactory<ApplicationDbContext> contextFactory,
		IInstrumentationParsingSchemeService schemes, IInstrumentsService instrumentsService,
		ISectionsService sectionsService, IInstrumentationParsingEngine engine)
	{
		_contextFactory = contextFactory;
		_schemes = schemes;
		_instrumentsService = instrumentsService;
		_sectionsService = sectionsService;
		_engine = engine;
	}

	/// <summary>
	/// A new array of the choosable entries is built on every read.
	/// </summary>
	public IReadOnlyList<CatalogueShorthand> Catalogue => ShorthandCatalogue.Choosable.ToArray();

	public async Task<EnsembleShorthand> GetForEnsembleAsync(Guid ensembleId)
	{
		await using var context = await _contextFactory.CreateDbContextAsync();
		var ensemble = await context.Ensembles.AsNoTracking().SingleAsync(e => e.Id == ensembleId);
		// Built-in ensembles can't choose, and SetAsync throws for them.
		var canChoose = !ensemble.IsBuiltIn;

		if (ShorthandCatalogue.Find(ensemble.ShorthandKey) is { } catalogue)
		{
			var slots = catalogue.Slots;
			var stored = InstrumentationParsingSchemeMapper.DeserializeMatches(ensemble.ShorthandMatches);
			// Matches line up with slots by slot index, and a missing stored entry reads as
			// Guid.Empty: a slot with Index 3 and two stored matches gets Guid.Empty.
			var matches = slots.Select(slot => slot.Index < stored.Count ? stored[slot.Index] : Guid.Empty)
				.ToArray();
			// An entry that isn't choosable is still reported when stored, but isn't offered as
			// choosable.
			return new EnsembleShorthand(catalogue.Key, catalogue.Name, canChoose, canChoose && catalogue.IsChoosable,
				slots, matches);
		}

		if (await DefaultSchemeAsync(context, ensembleId) is { } scheme)
		{
			// Without a catalogue key, the slots come from the stored scheme, and each slot's
			// match is its own SourceSectionId.
			var own = ShorthandCatalogue.SlotsOf(scheme.ToEngine());
			return new EnsembleShorthand(null, scheme.Name, canChoose, false, own,
				own.Select(s => s.SourceSectionId).ToArray());
		}

		// Neither a catalogue key nor a default scheme gives no key, no name and empty lists.
		return new EnsembleShorthand(null, null, canChoose, false, Array.Empty<ShorthandSlot>(), Array.Empty<Guid>());
	}

	public async Task<IReadOnlyList<ShorthandMatch>> SuggestMatchesAsync(string catalogueKey, Guid ensembleId)
	{
		var slots = Find(catalogueKey).Slots;
		await using var context = await _contextFactory.CreateDbContextAsync();
		var sections = await context.Sections.AsNoTracking()
			.Where(s => s.EnsembleId == ensembleId && s.IsEnabled)
			.OrderBy(s => s.SectionDisplayIndex)
			.Select(s => new { s.Id, Names = s.Names.Select(n => n.Name), Abbreviations = s.Abbreviations.Select(a => a.Name) })
			.ToListAsync();
		var sourceIds = slots.Select(slot => slot.SourceSectionId).Distinct().ToArray();
		var sources = await context.Sections.AsNoTracking()
			.Where(s => sourceIds.Contains(s.Id))
			.Select(s => new { s.Id, Names = s.Names.Select(n => n.Name), Abbreviations = s.Abbreviations.Select(a => a.Name) })
			.ToDictionaryAsync(s => s.Id);

		// A section fills a slot for sure when it is the slot's own section, and as a guess when
		// it shares a name or abbreviation with it; each section fills one slot at most.
		var used = new HashSet<Guid>();
		var matches = new List<ShorthandMatch>();
		foreach (var slot in slots)
		{
			var match = new ShorthandMatch(Guid.Empty, false);
			if (sections.Any(s => s.Id == slot.SourceSectionId) && used.Add(slot.SourceSectionId))
			{
				match = new ShorthandMatch(slot.SourceSectionId, false);
			}
			else if (sources.TryGetValue(slot.SourceSectionId, out var source))
			{
				var words = Words(source.Names.Concat(source.Abbreviations));
				var guess = sections.FirstOrDefault(s => !used.Contains(s.Id) && s.Id != slot.SourceSectionId
					&& Words(s.Names.Concat(s.Abbreviations)).Overlaps(words));
				if (guess is not null && used.Add(guess.Id))
				{
					match = new ShorthandMatch(guess.Id, true);
				}
			}

			matches.Add(match);
		}

		return matches;
	}

	public async Task SetAsync(Guid ensembleId, string? catalogueKey, IReadOnlyList<Guid> matches)
	{
		await using var context = await _contextFactory.CreateDbContextAsync();
		var ensemble = await context.Ensembles.SingleAsync(e => e.Id == ensembleId);
		if (ensemble.IsBuiltIn)
		{
			throw new InvalidOperationException("A built-in ensemble's shorthand can't be changed.");
		}

		// A null key clears the shorthand, and an unknown key throws from Find before anything is
		// saved.
		var shorthand = catalogueKey is null ? null : Find(catalogueKey);
		ensemble.ShorthandKey = shorthand?.Key;
		// Matches are kept only while a shorthand is set.
		ensemble.ShorthandMatches =
			shorthand is null ? null : InstrumentationParsingSchemeMapper.SerializeMatches(matches);

		// All of the ensemble's schemes go, the default included, so GetForEnsembleAsync no longer
		// falls back to one, and a single SaveChangesAsync commits this together with the new key.
		context.InstrumentationParsingSchemes.RemoveRange(
			await context.InstrumentationParsingSchemes.Where(s => s.EnsembleId == ensembleId).ToListAsync());

		await context.SaveChangesAsync();
	}

	public async Task<IReadOnlyList<ReadGroup>> TryAsync(Guid ensembleId, string? catalogueKey,
		IReadOnlyList<Guid> matches, string text)
	{
		var loaded = catalogueKey is null
			? await _schemes.GetDefaultSchemeAsync(ensembleId)
			: await _schemes.LoadAsync(Find(catalogueKey), matches ?? Array.Empty<Guid>(), ensembleId);
		if (loaded is null)
		{
			return Array.Empty<ReadGroup>();
		}

		// Only the parse context is used here; the brief one is discarded.
		var (parse, _) = await ContextsAsync(ensembleId, loaded);
		// A missing parse context gives an empty result, the same as a missing scheme.
		return parse is null ? Array.Empty<ReadGroup>() : _engine.Explain(text, parse);
	}

	private Task<(InstrumentationParsingContext? Parse, InstrumentationParsingContext? Brief)> ContextsAsync(
		Guid ensembleId, LoadedParsingScheme loaded)
		=> InstrumentationParsingService.CreateContextsAsync(loaded, ensembleId, _instrumentsService,
			_sectionsService, PartDesignationWords.None);

	/// <summary>
	/// Segments are loaded with the scheme, and SingleOrDefaultAsync throws if the ensemble has
	/// more than one default scheme.
	/// </summary>
	private static Task<InstrumentationParsingScheme?> DefaultSchemeAsync(ApplicationDbContext context,
		Guid ensembleId) =>
		context.InstrumentationParsingSchemes.AsNoTracking().Include(s => s.Segments)
			.SingleOrDefaultAsync(s => s.EnsembleId == ensembleId && s.IsDefault);

	/// <summary>There's no such shorthand — a bad key is a caller's bug, not someone's invalid input.</summary>
	private static CatalogueShorthand Find(string key) =>
		ShorthandCatalogue.Find(key) ?? throw new ArgumentException($"There's no shorthand \"{key}\" in the catalogue.",
			nameof(key));

	/// <summary>The trimmed, non-empty words as a set that ignores case, so a catalogue written with capitals matches.</summary>
	internal static HashSet<string> Words(IEnumerable<string> words) =>
		words.Select(w => w.Trim()).Where(w => w.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
}
