/*
 * Holds one override rule: optional matching criteria plus optional replacement print fields,
 * where a null field keeps the section's value.
 */
using rallezo.Domain.Entities;
using rallezo.Services.InstrumentationParsing.Model;

namespace rallezo.Services.Printing;

public sealed record PartPrintOverrideModel(
		Guid Id,
		int DisplayIndex,
		int? PartNumber,
		PartDesignation? Designation,
		Guid? InstrumentId,
		Guid? PaperId = null,
		int? NumCopies = null,
		PrintType? PrintType = null,
		bool? PrintPartNumbers = null,
		string? DeskNumberPrefix = null,
		CopyNumberingSettings CopyNumbering = null) {

	/// <summary>
	/// Designation None counts as no criterion, and a rule without any criterion never matches a
	/// part.
	/// </summary>
	public bool HasCriteria => PartNumber.HasValue
			|| (Designation is { } d && d != PartDesignation.None)
			|| InstrumentId.HasValue;
}
