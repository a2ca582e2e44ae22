/*
 * Adds the built-in wind band once, inside the migration's transaction. ApplyInTransactionAsync
 * skips everything if the ensemble exists. Otherwise it stages the ensemble, its names, naming
 * group, sections, instrument links, print defaults and presets, and saves them. It then adds the
 * extra section and finally a file naming profile. Child ids are not random: Derive stamps a
 * per-culture slot number into a fixed base id, so every run produces the same ids.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.EfConverters;
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.Settings;

namespace rallezo.Services.Ensembles.BuiltIn;

/// <summary>
/// The wind-band ensemble landing in its own tables, as built-in rows.
/// </summary>
public sealed class WindBandSeed : DataMigration
{
	/// <summary>The migration's id.</summary>
	public const string SeedId = "seed-ensemble-wind-band-v1";

	/// <summary>
	/// The full-band preset takes this index, and the section presets follow from 1201 upward, so
	/// the full band sorts first.
	/// </summary>
	private const int PresetDisplayIndex = 1200;

	public WindBandSeed(IDbContextFactory<ApplicationDbContext> contextFactory) : base(contextFactory)
	{
	}

	/// <inheritdoc/>
	public override string Id => SeedId;

	/// <inheritdoc/>
	protected override async System.Threading.Tasks.Task ApplyInTransactionAsync(
		ApplicationDbContext context, System.Threading.CancellationToken cancellationToken)
	{
		// Once the ensemble row exists, the whole seed, including the file naming profile, becomes
		// a no-op.
		if (await context.Ensembles.AnyAsync(e => e.Id == WindBand.EnsembleId, cancellationToken))
		{
			return;
		}

		await AddBandAsync(context, cancellationToken);
		// The ensemble and its sections are persisted before the extra section is added for the
		// same ensemble.
		await context.SaveChangesAsync(cancellationToken);

		await ExtraSectionSeed.AddSectionAsync(
			context, WindBand.EnsembleId, WindBand.ExtraSectionId, beforeStrings: false, cancellationToken);

		await AddFileNamingProfileAsync(context, cancellationToken);
	}

	private static async System.Threading.Tasks.Task AddBandAsync(
		ApplicationDbContext context, System.Threading.CancellationToken cancellationToken)
	{
		// The nullable cast makes an empty table yield null, so the first ensemble gets index 0.
		// With a current maximum of 4, the band gets 5.
		var lastDisplayIndex = await context.Ensembles.MaxAsync(e => (int?)e.DisplayIndex, cancellationToken) ?? -1;

		var ensemble = new Ensemble
		{
			Id = WindBand.EnsembleId,
			IsBuiltIn = true,
			DisplayIndex = lastDisplayIndex + 1,
		};

		foreach (var (culture, name) in WindBand.Names)
		{
			ensemble.Names.Add(new EnsembleName
			{
				Id = Derive(WindBand.EnsembleId, (byte)(1 + CultureIndex(culture))),
				Name = name,
				Culture = culture,
				IsDefault = true,
			});
		}

		context.Ensembles.Add(ensemble);
		context.SectionNamingGroups.Add(new SectionNamingGroup
		{
			Id = WindBand.NamingGroupId,
			EnsembleId = WindBand.EnsembleId,
			Name = "Band",
			DisplayIndex = 0,
			NumberStyle = FileNameNumberStyle.Number,
		});

		var knownInstruments = await context.Instruments
			.Select(i => i.Id)
			.ToListAsync(cancellationToken);
		// Listed instrument ids are linked only if that instrument exists. Unknown ids are dropped
		// without error.
		var existing = new System.Collections.Generic.HashSet<System.Guid>(knownInstruments);

		var fromOrchestra = WindBand.SectionDefinitions
			.Where(d => d.FromOrchestra.HasValue)
			.Select(d => d.FromOrchestra!.Value)
			.ToList();
		// The links of every orchestra section that any definition borrows from are loaded in one
		// query. A lookup returns an empty sequence for a section that has no links.
		var pairs = await context.SectionInstruments
			.Where(m => fromOrchestra.Contains(m.SectionId))
			.Select(m => new { m.SectionId, m.InstrumentId })
			.ToListAsync(cancellationToken);
		var instrumentsBySection = pairs.ToLookup(m => m.SectionId, m => m.InstrumentId);

		var hasNotice = await context.Papers.AnyAsync(p => p.Id == BuiltInPapers.A3.Id, cancellationToken);
		// The A3 paper is preferred; otherwise the first paper found is used. FirstAsync throws if
		// the table has no papers.
		var notice = hasNotice
			? BuiltInPapers.A3.Id
			: await context.Papers.Select(p => p.Id).FirstAsync(cancellationToken);

		foreach (var section in WindBand.SectionDefinitions)
		{
			var entity = new Section
			{
				Id = section.Id,
				LegacyName = section.Name,
				FamilyId = section.FamilyId,
				EnsembleId = WindBand.EnsembleId,
				Role = section.Role,
				SectionDisplayIndex = Array.IndexOf(WindBand.SectionDefinitions, section),
				SectionWithinOrchestraIndex = section.Role == SectionRole.Score
					? 0
					: Array.IndexOf(WindBand.SectionDefinitions, section) + 1,
				SectionNamingGroupId = WindBand.NamingGroupId,
				IsBuiltIn = true,
			};

			foreach (var text in section.Texts)
			{
				// Each culture reserves three consecutive slots: singular n, plural n+1 and
				// abbreviation n+2. Culture index 1 gives slots 4, 5 and 6.
				var n = (byte)(1 + (3 * CultureIndex(text.Culture)));
				entity.Names.Add(new SectionName
				{
					Id = Derive(section.Id, n),
					Name = text.Name,
					Culture = text.Culture,
					IsDefault = true,
					IsPlural = false,
					IsBuiltIn = true,
				});
				entity.Names.Add(new SectionName
				{
					Id = Derive(section.Id, (byte)(n + 1)),
					Name = text.Plural,
					Culture = text.Culture,
					IsDefault = false,
					IsPlural = true,
					IsBuiltIn = true,
				});
				entity.Abbreviations.Add(new SectionAbbreviation
				{
					Id = Derive(section.Id, (byte)(n + 2)),
					Name = text.Abbreviation,
					Culture = text.Culture,
					IsDefault = true,
					IsBuiltIn = true,
				});
			}

			context.Sections.Add(entity);

			// The explicit ids, filtered by existence, are joined with the borrowed orchestra
			// links. Distinct then keeps an instrument found in both sources from producing two
			// link rows.
			var instrumentIds = section.InstrumentIds.Where(existing.Contains)
				.Concat(section.FromOrchestra is { } orchestraSection
					? instrumentsBySection[orchestraSection]
					: System.Array.Empty<System.Guid>());

			foreach (var instrumentId in instrumentIds.Distinct())
			{
				context.SectionInstruments.Add(new SectionInstrument
				{
					SectionId = section.Id,
					InstrumentId = instrumentId,
					IsBuiltIn = true,
				});
			}

			context.SectionPrintDefaults.Add(new SectionPrintDefault
			{
				Id = section.PrintDefaultId,
				Name = section.Name,
				DisplayNames = section.Texts.ToDictionary(t => t.Culture, t => t.Name),
				SectionId = section.Id,
				PaperId = notice,
				DefaultNumCopies = 1,
				DefaultPrintType = PrintType.Booklet,
				DefaultPrintPartNumbers = false,
			});
		}

		AddPreset(context, WindBand.FullBand.Id, WindBand.FullBand.Names, "F12C", WindBand.FullBand.Structure, PresetDisplayIndex);

		for (var index = 0; index < WindBand.SectionPresets.Count; index++)
		{
			var preset = WindBand.SectionPresets[index];
			AddPreset(context, preset.Id, preset.Names, preset.Icon, preset.Structure, displayIndex: 1201 + index);
		}
	}

	private static void AddPreset(
		ApplicationDbContext context,
		System.Guid id,
		System.Collections.Generic.IReadOnlyDictionary<string, string> names,
		string icon,
		Instrumentation structure,
		int displayIndex)
	{
		context.QuickInstrumentations.Add(new QuickInstrumentation
		{
			Id = id,
			EnsembleId = WindBand.EnsembleId,
			DisplayIndex = displayIndex,
			DisplayNames = new System.Collections.Generic.Dictionary<string, string>(names),
			Structure = InstrumentationJson.Serialize(structure),
			Icon = icon,
			InUse = true,
			IsEditable = true,
		});
	}

	private static async System.Threading.Tasks.Task AddFileNamingProfileAsync(
		ApplicationDbContext context, System.Threading.CancellationToken cancellationToken)
	{
		// This separate guard keeps a second profile from being added when the band already has
		// one.
		if (await context.FileNamingProfiles.AnyAsync(p => p.EnsembleId == WindBand.EnsembleId, cancellationToken))
		{
			return;
		}

		// The symphony profile is read untracked so that only the copy is saved. Without a
		// symphony profile, an empty profile with a fresh id is added instead.
		var source = await context.FileNamingProfiles.AsNoTracking()
			.FirstOrDefaultAsync(p => p.EnsembleId == BuiltInEnsembles.SymphonyOrchestraId, cancellationToken);

		context.FileNamingProfiles.Add(source?.CopyFor(WindBand.EnsembleId) ?? new FileNamingProfile
		{
			Id = System.Guid.NewGuid(),
			EnsembleId = WindBand.EnsembleId,
		});

		await context.SaveChangesAsync(cancellationToken);
	}

	private static int CultureIndex(string culture)
	{
		var index = System.Array.IndexOf(WindBand.Cultures, culture);
		if (index < 0)
		{
			// An unknown culture aborts the seed, because the exception propagates out of
			// ApplyInTransactionAsync.
			throw new System.InvalidOperationException(
				$"'{culture}' isn't one of the wind band's languages.");
		}
		return index;
	}

	private static System.Guid Derive(System.Guid baseId, byte n)
	{
		var bytes = baseId.ToByteArray();
		// Only byte 14 is replaced, set to 160 + n. Ids for the same base therefore differ per
		// slot and stay stable across runs; slot 1 gives 161.
		bytes[14] = (byte)(160 + n);
		return new System.Guid(bytes);
	}
}
