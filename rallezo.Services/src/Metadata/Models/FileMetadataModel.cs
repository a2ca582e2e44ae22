/*
 * Holds one file's details as a flat, mutable set of properties grouped into work, part, file-name
 * numbering, copy and printing settings, and catalogue details. FileWorkDetails.CopyTo writes its
 * eleven work fields onto the matching properties here, so the piece can be swapped while the
 * part, numbering and printing values stay unchanged. The value-typed settings are nullable, so
 * each can be left null, which is distinct from an explicit zero or false.
 */
using rallezo.Domain.Entities;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Printing;

namespace rallezo.Services.Metadata.Models
{
	public class FileMetadataModel
	{
		// Work

		public string ComposerFirstName { get; set; }
		public string ComposerLastName { get; set; }
		public string ArrangerFirstName { get; set; }
		public string ArrangerLastName { get; set; }
		public string OrchestratorFirstName { get; set; }
		public string OrchestratorLastName { get; set; }
		public string Title { get; set; }
		public string Edition { get; set; }

		// Part

		public string PartInstruments { get; set; }
		public string PartAbbreviations { get; set; }
		public int? SectionWithinOrchestraIndex { get; set; }
		public int? PlayerWithinOrchestraIndex { get; set; }
		public int? PlayerWithinSectionIndex { get; set; }
		public string DanielsPartAbbreviations { get; set; }
		public Guid? SectionId { get; set; }
		public PrintablePart[] PrintableParts { get; set; }

		// File Name

		/// <summary>
		/// The sub-number as text, or null when none applies.
		/// </summary>
		public string? SubNumberText { get; set; }
		public int? SubNumber { get; set; }

		/// <summary>
		/// Total number of files combined into one output file.
		/// </summary>
		public int? CombinedCount { get; set; }

		public int? HighestNumberInSet { get; set; }
		public CopyNumberingSettings? CopyNumbering { get; set; }

		public int? FirstLabel { get; set; }
		public int? FirstSubLabel { get; set; }
		public int? TotalOverride { get; set; }
		public FoldOutPageModel[]? FoldOutPages { get; set; }

		public int? NumberOfCopies { get; set; }
		public string? PageRange { get; set; }
		public PrintType? PrintType { get; set; }
		public double? PaperWidthMM { get; set; }
		public double? PaperHeightMM { get; set; }
		public bool? AddDeskNumbers { get; set; }
		public string? DeskNumberPrefix { get; set; }
		public bool? IsTacet { get; set; }

		// Work details

		/// <summary>
		/// The piece's catalogue/work number (e.g. Köchel or Opus number) - a
		/// Work-level detail like <c>Title</c>.
		/// </summary>
		public string? WorkNumber { get; set; }

		/// <summary>The season this piece belongs to.</summary>
		public string? Season { get; set; }

		/// <summary>
		/// The series this piece belongs to.
		/// </summary>
		public string? Series { get; set; }

		/// <summary>
		/// Sets nothing, so the strings and PrintableParts declared without a question mark still
		/// start as null; nothing here ensures they are filled before they are read.
		/// </summary>
		public FileMetadataModel() { }
	}
}
