/*
 * Finds the override rule for a part and merges it into the section's print values. Position
 * scores each rule, with null meaning no match. Choose takes the lowest position, then the rule
 * with more criteria, then the lower DisplayIndex. Resolve lays the winner's non-null fields over
 * the section values.
 */
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.Printing;

public static class PartPrintRules {

	/// <summary>
	/// Returns the highest-priority matching override for <paramref name="part"/>, or null
	/// when none match. The instrument criterion matches an equal instrument ID of the part,
	/// or an empty Guid entry of the part when it equals <paramref name="ownInstrumentId"/>.
	/// </summary>
	public static PartPrintOverrideModel? Choose(
			IEnumerable<PartPrintOverrideModel> overrides,
			PrintablePart part,
			Guid? ownInstrumentId = null) =>
			overrides
					.Select(o => (Override: o, Position: Position(o, part, ownInstrumentId)))
					.Where(m => m.Position != null)
					.OrderBy(m => m.Position)
					.ThenByDescending(m => CriteriaCount(m.Override))
					.ThenBy(m => m.Override.DisplayIndex)
					.Select(m => m.Override)
					.FirstOrDefault();

	/// <summary>
	/// Resolves the per-part print fields: the matching override replaces the
	/// corresponding section value field by field; with no match the section
	/// values are used unchanged.
	/// </summary>
	public static PartPrintValues Resolve(
			PartPrintValues section,
			IEnumerable<PartPrintOverrideModel> overrides,
			PrintablePart part,
			Guid? ownInstrumentId = null) {

		// This is null when no rule matches, including when overrides is empty.
		PartPrintOverrideModel match = Choose(overrides, part, ownInstrumentId);

		// Each field falls back on its own, so an override that sets only NumCopies keeps the
		// section's paper, print type and other fields.
		return match is null
				? section
				: new PartPrintValues(
						PaperId: match.PaperId ?? section.PaperId,
						NumCopies: match.NumCopies ?? section.NumCopies,
						PrintType: match.PrintType ?? section.PrintType,
						PrintPartNumbers: match.PrintPartNumbers ?? section.PrintPartNumbers,
						DeskNumberPrefix: match.DeskNumberPrefix ?? section.DeskNumberPrefix,
						CopyNumbering: match.CopyNumbering ?? section.CopyNumbering);
	}

	/// <summary>
	/// Returns the rule's sort key for this part, where lower ranks first, or null when the rule
	/// does not apply.
	/// </summary>
	private static int? Position(
			PartPrintOverrideModel candidate,
			PrintablePart part,
			Guid? ownInstrumentId) {

		if (!candidate.HasCriteria) return null;

		if (candidate.PartNumber is { } n && n != part.PartNumber) return null;
		if (candidate.Designation is { } d and not PartDesignation.None && d != part.Designation)
			return null;

		// With a part number or designation constraint the position is relative to
		// the section's first part.
		int sectionBase = candidate.PartNumber.HasValue || candidate.Designation is not (null or PartDesignation.None)
				? part.SectionPartPosition
				: 0;

		if (candidate.InstrumentId is { } instrumentId) {

			IReadOnlyList<Guid> ids = part.InstrumentIds;

			// Only the first matching entry in the part's instrument list counts.
			int instrumentIndex = ids.ToList().FindIndex(id =>
					id == instrumentId
							|| (id == Guid.Empty && instrumentId == ownInstrumentId));

			// Example: a rule with part number 2 whose instrument is at index 1, with
			// SectionPartPosition 3, gives max(1, 3) = 3. An instrument-only rule at index 1 gives
			// 1 and sorts first.
			return instrumentIndex < 0 ? null : Math.Max(instrumentIndex, sectionBase);
		}

		return sectionBase;
	}

	/// <summary>
	/// Counts the criteria that are set, so a position tie goes to the more specific rule.
	/// </summary>
	private static int CriteriaCount(PartPrintOverrideModel candidate) =>
			(candidate.PartNumber.HasValue ? 1 : 0)
			+ (candidate.Designation is { } d && d != PartDesignation.None ? 1 : 0)
			+ (candidate.InstrumentId.HasValue ? 1 : 0);
}
