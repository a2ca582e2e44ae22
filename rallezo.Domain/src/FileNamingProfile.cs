/*
 * Holds one ensemble's file-naming settings. These are a template of angle-bracket tokens, number
 * styles and a start number for section and player numbers, texts and separators for part names
 * and subnumbers, and flags for Roman numerals, overdubs and combined parts. Every setting has a
 * default, so a newly created profile needs no further setup. CopyFor produces an independent
 * profile for another ensemble by cloning all settings and giving the clone its own identity and
 * owner. The profile links to its ensemble by EnsembleId, while the optional Ensemble navigation
 * is cleared on copies.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

/// <summary>One ensemble's file-name settings.</summary>
public class FileNamingProfile
{
	/// <summary>
	/// Each &lt;if:…&gt; block in the default closes with its own &lt;/if&gt;. The underscores,
	/// commas and spaces between tokens are literal text in the resulting name.
	/// </summary>
	public const string DefaultFileNameTemplate =
		"<PlayerWithinOrchestraNumber>_<ComposerLastName>, <ComposerFirstName>_<if:Arranger>Arr. <ArrangerLastName>, <ArrangerFirstName>_</if><if:Orchestrator>Orch. <OrchestratorLastName>, <OrchestratorFirstName>_</if><Title>_<Edition>_<PartInstruments>";

	[Key]
	[Column("ID")]
	public Guid Id { get; set; }

	[Column("EnsembleID")]
	public Guid EnsembleId { get; set; }

	[ForeignKey(nameof(EnsembleId))]
	public Ensemble? Ensemble { get; set; }

	/// <summary>Spelled-out file-name template.</summary>
	public string FileNameTemplate { get; set; } = DefaultFileNameTemplate;

	public bool FileNameTemplateNeedsReview { get; set; }
	public bool UseRomanPartNumbers { get; set; }
	public bool SubNumberOverdubs { get; set; }
	public bool SubNumberInPartName { get; set; }
	public bool CombinedPartsSkipNumbers { get; set; }
	public FileNameStyle FileNameStyle { get; set; } = FileNameStyle.FileNameAsEntered;

	/// <summary>Numbering style for spelled-out file names' <c>&lt;SectionNumber&gt;</c>.</summary>
	public FileNameNumberStyle SectionNumberStyle { get; set; } = FileNameNumberStyle.NumberWithZeroPadding;

	/// <summary>Numbering style for spelled-out file names' <c>&lt;PlayerWithinOrchestraNumber&gt;</c>.</summary>
	public FileNameNumberStyle PlayerWithinOrchestraNumberStyle { get; set; } = FileNameNumberStyle.NumberWithZeroPadding;

	/// <summary>Numbering style for spelled-out file names' <c>&lt;PlayerWithinSectionNumber&gt;</c>.</summary>
	public FileNameNumberStyle PlayerWithinSectionNumberStyle { get; set; } = FileNameNumberStyle.Number;

	/// <summary>First value of spelled-out file names' <c>&lt;PlayerWithinOrchestraNumber&gt;</c>.</summary>
	public int PlayerWithinOrchestraNumberStartNumber { get; set; } = 1;

	/// <summary>Text used in a doubled part's name.</summary>
	public string DoublingText { get; set; } = " Doubling ";

	/// <summary>Text between the instrument names and the number.</summary>
	public string InstrumentAndNumberSeparator { get; set; } = " ";

	/// <summary>Abbreviation of the word "overdub".</summary>
	public string OverdubAbbreviation { get; set; } = "OD";

	/// <summary>Styling of the subnumber.</summary>
	public SubNumberStyle SubNumberStyle { get; set; } = SubNumberStyle.SubNumberLetters;

	/// <summary>Separator between a number and its subnumber.</summary>
	public string SubNumberSeparator { get; set; } = "";

	/// <summary>How a combined part's instruments are named.</summary>
	public CombinedPartNameStyle CombinedPartNameStyle { get; set; } = CombinedPartNameStyle.CombinedPartPlural;

	/// <summary>Styling of the subnumber in a part name.</summary>
	public SubNumberStyle NameSubNumberStyle { get; set; } = SubNumberStyle.SubNumberLetters;

	/// <summary>Separator between a number and its subnumber in a part name.</summary>
	public string NameSubNumberSeparator { get; set; } = "";

	/// <summary>A copy of this profile for another ensemble, with a new <see cref="Id"/> and the given <see cref="EnsembleId"/>.</summary>
	public FileNamingProfile CopyFor(Guid ensembleId)
	{
		// MemberwiseClone copies every field shallowly. All settings are values, strings or enums,
		// so the copy shares nothing mutable except the Ensemble reference cleared below.
		var copy = (FileNamingProfile)MemberwiseClone();
		// A fresh Guid keeps the copy from taking the source profile's key.
		copy.Id = Guid.NewGuid();
		copy.EnsembleId = ensembleId;
		// Clearing the navigation stops the copy from pointing at the source's Ensemble object,
		// whose Id would disagree with the new EnsembleId when saved.
		copy.Ensemble = null;
		return copy;
	}
}
