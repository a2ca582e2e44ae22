/*
 * Keeps per-ensemble naming groups in the database, along with each section's assignment to one
 * group. Each public method opens its own short-lived context from the factory. Seeding needs the
 * orchestra's sections to exist already. Loading returns groups and a section-to-group map in the
 * same shape that saving takes back. Copying gives a new ensemble fresh group rows and assigns its
 * ungrouped sections to the first of them.
 */
using Microsoft.EntityFrameworkCore;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.FileNaming;

public sealed class SectionNamingGroupService
	: ISectionNamingGroupService
{
	private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
	public SectionNamingGroupService(IDbContextFactory<ApplicationDbContext> contextFactory) => _contextFactory = contextFactory;

	public async Task InitialiseDefaultsAsync(CancellationToken cancellationToken = default)
	{
		await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
		// The cheap check skips the transaction when the groups are already seeded. The repeated
		// check after the transaction begins re-reads before anything is added.
		if (await context.SectionNamingGroups.AnyAsync(cancellationToken)) return;
		await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
		if (await context.SectionNamingGroups.AnyAsync(cancellationToken))
		{
			await transaction.CommitAsync(cancellationToken);
			return;
		}
		var orchestraId = BuiltInEnsembles.SymphonyOrchestraId;
		var sections = await context.Sections.Where(s => s.EnsembleId == orchestraId).ToArrayAsync(cancellationToken);
		// Seeding must run after the orchestra's sections exist, or there would be nothing to
		// assign.
		if (sections.Length == 0)
			throw new InvalidOperationException("Sections must be seeded before naming groups are initialised.");
		var strings = new SectionNamingGroup { Id = BuiltInSectionNamingGroups.StringsId, EnsembleId = orchestraId, Name = "Strings", DisplayIndex = 1, Prefix = "", Suffix = "", NumberStyle = FileNameNumberStyle.NumberWithZeroPadding };
		// Other parts has DisplayIndex 0, below Strings at 1, so it loads first and is what
		// DefaultGroupIdAsync returns for the orchestra.
		var others = new SectionNamingGroup { Id = BuiltInSectionNamingGroups.OtherPartsId, EnsembleId = orchestraId, Name = "Other parts", DisplayIndex = 0, Prefix = "", Suffix = "", NumberStyle = FileNameNumberStyle.NumberWithZeroPadding };
		context.SectionNamingGroups.AddRange(strings, others);
		var stringSections = new HashSet<Guid> { Sections.ViolinSectionId, Sections.ViolaSectionId, Sections.CelloSectionId, Sections.BassSectionId };
		foreach (var section in sections)
		{
			// The four string sections go to Strings, and every other orchestra section goes to
			// Other parts.
			section.SectionNamingGroup = stringSections.Contains(section.Id) ? strings : others;
			section.SectionNamingGroupId = section.SectionNamingGroup.Id;
		}
		await context.SaveChangesAsync(cancellationToken);
		await transaction.CommitAsync(cancellationToken);
	}

	public async Task<SectionNamingGroupSettingsData> LoadAsync(Guid ensembleId, CancellationToken cancellationToken = default)
	{
		await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
		// Id breaks ties between equal DisplayIndex values, so the order is stable.
		var groups = await context.SectionNamingGroups
			.AsNoTracking()
			.Where(g => g.EnsembleId == ensembleId)
			.OrderBy(g => g.DisplayIndex)
			.ThenBy(g => g.Id)
			.Select(g => new SectionNamingGroupData
			{
				Id = g.Id,
				Name = g.Name,
				DisplayIndex = g.DisplayIndex,
				Prefix = g.Prefix,
				Suffix = g.Suffix,
				NumberStyle = g.NumberStyle,
				SubNumberStyle = g.SubNumberStyle,
				SubNumberSeparator = g.SubNumberSeparator,
				NameSubNumberStyle = g.NameSubNumberStyle,
				NameSubNumberSeparator = g.NameSubNumberSeparator
			})
			.ToArrayAsync(cancellationToken);
		// Sections with no group appear here with a null value; SaveAsync rejects such a null.
		var assignments = await context.Sections
			.AsNoTracking()
			.Where(s => s.EnsembleId == ensembleId)
			.ToDictionaryAsync(s => s.Id, s => s.SectionNamingGroupId, cancellationToken);
		return new SectionNamingGroupSettingsData { Groups = groups, SectionAssignments = assignments };
	}

	public async Task SaveAsync(Guid ensembleId, SectionNamingGroupSettingsData settings, CancellationToken cancellationToken = default)
	{
		if (settings is null) throw new ArgumentNullException(nameof(settings));
		// The separators are normalised to match their style. With a style set and a null
		// separator, the result is an empty string; with no style, a separator such as "-" becomes
		// null.
		var groups = settings.Groups.Select(g => new SectionNamingGroupData
		{
			Id = g.Id,
			Name = g.Name,
			DisplayIndex = g.DisplayIndex,
			Prefix = g.Prefix,
			Suffix = g.Suffix,
			NumberStyle = g.NumberStyle,
			SubNumberStyle = g.SubNumberStyle,
			SubNumberSeparator = g.SubNumberStyle is null ? null : g.SubNumberSeparator ?? "",
			NameSubNumberStyle = g.NameSubNumberStyle,
			NameSubNumberSeparator = g.NameSubNumberStyle is null ? null : g.NameSubNumberSeparator ?? ""
		}).ToArray();
		var assignments = settings.SectionAssignments.ToDictionary(a => a.Key, a => a.Value);
		ValidateGroups(groups);
		await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
		await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
		var sections = await context.Sections.Where(s => s.EnsembleId == ensembleId).ToArrayAsync(cancellationToken);
		var sectionIds = sections.Select(s => s.Id).ToHashSet();
		// The keys must match the ensemble's current sections exactly, so a section added or
		// removed since loading makes the save fail.
		if (!sectionIds.SetEquals(assignments.Keys))
			throw new InvalidOperationException("The section list has changed. Reload the naming-group settings.");
		var groupIds = groups.Select(g => g.Id).ToHashSet();
		if (assignments.Values.Any(id => id is null || !groupIds.Contains(id.Value)))
			throw new ArgumentException("Every section must be assigned to one of the saved naming groups.");
		var existingGroups = await context.SectionNamingGroups.Where(g => g.EnsembleId == ensembleId).ToArrayAsync(cancellationToken);
		// A group id already owned by another ensemble is rejected here, before this ensemble
		// could try to add it as a new row.
		if (await context.SectionNamingGroups.AnyAsync(g => g.EnsembleId != ensembleId && groupIds.Contains(g.Id), cancellationToken))
			throw new ArgumentException("A naming group belongs to another ensemble.");
		var entities = existingGroups.ToDictionary(g => g.Id);
		for (var i = 0; i < groups.Length; i++)
		{
			var model = groups[i];
			if (!entities.TryGetValue(model.Id, out var entity))
			{
				entity = new SectionNamingGroup { Id = model.Id, EnsembleId = ensembleId };
				context.SectionNamingGroups.Add(entity);
				entities.Add(entity.Id, entity);
			}
			// The name is trimmed, matching the trimmed length that validation checked.
			entity.Name = model.Name.Trim();
			// The stored order comes from list position and ignores the submitted DisplayIndex, so
			// the third group gets 2.
			entity.DisplayIndex = i;
			entity.Prefix = model.Prefix;
			entity.Suffix = model.Suffix;
			entity.NumberStyle = model.NumberStyle;
			entity.SubNumberStyle = model.SubNumberStyle;
			entity.SubNumberSeparator = model.SubNumberSeparator;
			entity.NameSubNumberStyle = model.NameSubNumberStyle;
			entity.NameSubNumberSeparator = model.NameSubNumberSeparator;
		}
		foreach (var section in sections)
		{
			// The null-forgiving operator holds because the earlier check rejected null
			// assignments.
			var id = assignments[section.Id]!.Value;
			section.SectionNamingGroupId = id;
			section.SectionNamingGroup = entities[id];
		}
		// Sections are moved off old groups and saved before unused groups are removed, so no
		// section still points at a deleted row. Both saves share the transaction and roll back
		// together.
		await context.SaveChangesAsync(cancellationToken);
		context.SectionNamingGroups.RemoveRange(existingGroups.Where(g => !groupIds.Contains(g.Id)));
		await context.SaveChangesAsync(cancellationToken);
		await transaction.CommitAsync(cancellationToken);
	}

	public async Task CopyGroupsAsync(Guid fromEnsembleId, Guid toEnsembleId, CancellationToken cancellationToken = default)
	{
		await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
		// A target that already has any groups is left alone, so a repeated call adds no
		// duplicates.
		if (await context.SectionNamingGroups.AnyAsync(g => g.EnsembleId == toEnsembleId, cancellationToken)) return;
		var groups = await context.SectionNamingGroups.AsNoTracking().Where(g => g.EnsembleId == fromEnsembleId).ToArrayAsync(cancellationToken);
		// Copies get new ids, and the source's section assignments are not carried over.
		context.SectionNamingGroups.AddRange(groups.Select(g => new SectionNamingGroup
		{
			Id = Guid.NewGuid(), EnsembleId = toEnsembleId, Name = g.Name, DisplayIndex = g.DisplayIndex,
			Prefix = g.Prefix, Suffix = g.Suffix, NumberStyle = g.NumberStyle, SubNumberStyle = g.SubNumberStyle,
			SubNumberSeparator = g.SubNumberSeparator, NameSubNumberStyle = g.NameSubNumberStyle, NameSubNumberSeparator = g.NameSubNumberSeparator
		}));
		await context.SaveChangesAsync(cancellationToken);
		// If the source had no groups, this is null and no sections change. Sections that already
		// have a group keep it.
		if (await DefaultGroupIdAsync(context, toEnsembleId, cancellationToken) is { } first)
		{
			var ungrouped = await context.Sections.Where(s => s.EnsembleId == toEnsembleId && s.SectionNamingGroupId == null).ToListAsync(cancellationToken);
			foreach (var section in ungrouped) section.SectionNamingGroupId = first;
			await context.SaveChangesAsync(cancellationToken);
		}
	}

	/// <summary>
	/// This helper works on the caller's context. It returns the lowest DisplayIndex group, then
	/// the lowest Id, or null when the ensemble has none.
	/// </summary>
	public static async Task<Guid?> DefaultGroupIdAsync(ApplicationDbContext context, Guid ensembleId, CancellationToken cancellationToken = default)
		=> await context.SectionNamingGroups.Where(g => g.EnsembleId == ensembleId)
			.OrderBy(g => g.DisplayIndex).ThenBy(g => g.Id).Select(g => (Guid?)g.Id)
			.FirstOrDefaultAsync(cancellationToken);

	private static void ValidateGroups(IReadOnlyCollection<SectionNamingGroupData> groups)
	{
		if (groups.Count == 0) throw new ArgumentException("At least one naming group is required.");
		// Ids must be non-empty and distinct, because SaveAsync keys entities and assignments by
		// them.
		if (groups.Any(g => g.Id == Guid.Empty) || groups.Select(g => g.Id).Distinct().Count() != groups.Count)
			throw new ArgumentException("Naming-group IDs must be non-empty and unique.");
		foreach (var group in groups)
		{
			// The limit applies to the trimmed name, so surrounding spaces do not count toward
			// 100.
			if (string.IsNullOrWhiteSpace(group.Name) || group.Name.Trim().Length > 100)
				throw new ArgumentException("Each naming group needs a name of at most 100 characters.");
			ValidateAffix(group.Prefix, "Prefix");
			ValidateAffix(group.Suffix, "Suffix");
			if (!Enum.IsDefined(group.NumberStyle)) throw new ArgumentException("Invalid numbering style.");
			if (group.SubNumberStyle is { } subStyle)
			{
				if (!Enum.IsDefined(subStyle)) throw new ArgumentException("Invalid sub-number style.");
				ValidateAffix(group.SubNumberSeparator, "Sub-number separator");
				// The null-forgiving operator holds because ValidateAffix throws on null.
				// SaveAsync sets the separator whenever a style is set, and this check tightens
				// the 50-character affix limit to 10.
				if (group.SubNumberSeparator!.Length > 10) throw new ArgumentException("Sub-number separator must be at most 10 characters.");
			}
			if (group.NameSubNumberStyle is { } nameStyle)
			{
				if (!Enum.IsDefined(nameStyle)) throw new ArgumentException("Invalid part name sub-number style.");
				ValidateAffix(group.NameSubNumberSeparator, "Part name sub-number separator");
				if (group.NameSubNumberSeparator!.Length > 10) throw new ArgumentException("Part name sub-number separator must be at most 10 characters.");
			}
		}
	}

	private static void ValidateAffix(string value, string label)
	{
		// Only null or over-length values fail here; a value with no characters passes.
		if (value is null || value.Length > 50) throw new ArgumentException($"{label} must be non-null and at most 50 characters.");
		// Control characters and any character that PortableFileName.IsInvalid reports are
		// rejected.
		if (value.Any(c => char.IsControl(c) || PortableFileName.IsInvalid(c))) throw new ArgumentException($"{label} contains invalid filename characters.");
	}
}
