/*
 * Holds the copy-numbering choices as an immutable record. Its parameters default to desk
 * numbering, ensemble-wide part numbers, a plain first copy, per-player combined-part copies, and
 * lettered suffixes with an empty separator. No total style and zero spare copies are set by
 * default. The enums list the options for each choice. Being a record, the settings compare by
 * value, and variants such as PartNumbers come from constructor arguments or with-expressions
 * rather than from changing an instance.
 */
namespace rallezo.Domain.Entities;

/// <summary>
/// How printed parts and their file names get their copy numbers.
/// </summary>
public sealed record CopyNumberingSettings(
	CopyNumberStyle Style = CopyNumberStyle.CopyNumberDesk,
	CopyPartNumberSource Number = CopyPartNumberSource.CopyPartNumberInEnsemble,
	CopyFirstCopy FirstCopy = CopyFirstCopy.CopyFirstCopyPlain,
	CopyCombinedParts CombinedParts = CopyCombinedParts.CopyCombinedEachPlayer,
	CopyExtraCopies ExtraCopies = CopyExtraCopies.CopyExtraSuffix,
	SubNumberStyle SuffixStyle = SubNumberStyle.SubNumberLetters,
	string? SuffixSeparator = "",
	CopyTotal? Total = null,
	int SpareCopies = 0,
	string? SpareLabel = null)
{
	/// <summary>
	/// The settings with <see cref="CopyNumberStyle.CopyNumberPart"/> numbering and every other choice at its default.
	/// </summary>
	public static CopyNumberingSettings PartNumbers { get; } = new(Style: CopyNumberStyle.CopyNumberPart);
}

/// <summary>What the number stands for, when the file names carry part numbers (<see cref="CopyNumberStyle.CopyNumberPart"/>).</summary>
public enum CopyPartNumberSource
{
	CopyPartNumberInEnsemble,
	CopyPartNumberWithinPlayer,
	CopyPartNumberInSection,
}

/// <summary>How the first copy of a player is written.</summary>
public enum CopyFirstCopy
{
	CopyFirstCopyPlain,
	CopyFirstCopyNumbered,
	CopyFirstCopyWholeFraction,
}

/// <summary>How the copies of a combined part are named.</summary>
public enum CopyCombinedParts
{
	CopyCombinedEachPlayer,
	CopyCombinedAdjacentWords,
	CopyCombinedJoint,
	CopyCombinedJointDash,
	CopyCombinedSlashForScore,
}

/// <summary>How further copies of a player are named.</summary>
public enum CopyExtraCopies
{
	/// <summary>
	/// Members take their numeric values from their position, so inserting or reordering members
	/// renumbers those that follow.
	/// </summary>
	CopyExtraAsFraction,
	CopyExtraFractionWithTotal,
	CopyExtraAdditions,
	CopyExtraSuffix,
	CopyExtraGapped,
	CopyExtraLettered,
}

/// <summary>How the total is given for a part's additional copies.</summary>
public enum CopyTotal
{
	CopyTotalAsExtra,
	CopyTotalWithNext,

	// What the copy-label planner counts a label's total over: the copies played, the highest
	// part number of the set, the last part number of the section, the copies of the same part,
	// the labels of the same kind in the section, or all labels of the same kind.
	Played,
	NumberOnly,
	PartNumberOnly,
	Part,
	ByType,
	Overall,

	// No total on the labels.
	Off,
}
