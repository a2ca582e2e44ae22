using rallezo.Domain.Entities;

namespace rallezo.Services.Printing;

/// <summary>
/// The per-part print fields — a section's values and an override's
/// replacement values share this shape.
/// </summary>
public sealed record PartPrintValues(
		Guid PaperId,
		int NumCopies,
		PrintType PrintType,
		bool PrintPartNumbers,
		string DeskNumberPrefix,
		CopyNumberingSettings CopyNumbering = null);
