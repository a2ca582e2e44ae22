/*
 * Holds one player's instruments, an optional overdub marker, and labelling and numbering fields.
 * Fields left at their default are dropped when writing JSON. The derived flags below are never
 * serialised, so only the stored fields round-trip.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace rallezo.Services.InstrumentationParsing.Model;

/// <summary>
/// One player of a section: the instruments played, an optional overdub marker, and how the
/// player is labelled and numbered.
/// </summary>
public sealed record PlayerSpec(
	IReadOnlyList<InstrumentRef> Instruments,
	OverdubMarker Overdub = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] PartDesignation Designation = PartDesignation.None,
	int? DisplayNumber = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int SubNumber = 0,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool NumberWithPrevious = false,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int SkipNumbersBefore = 0,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool CombinedWithPrevious = false,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] string CustomName = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int SkipLettersBefore = 0)
{
	[JsonIgnore]
	public bool IsOverdub => Overdub != null;

	/// <summary>
	/// True when a designation or a display number is set; numbering adjustments such as SubNumber
	/// or the skip counts do not make a player labelled.
	/// </summary>
	[JsonIgnore]
	public bool IsLabelled => Designation != PartDesignation.None || DisplayNumber.HasValue;

	/// <summary>The index of the instrument standing for the section default, or -1.</summary>
	[JsonIgnore]
	public int SectionPartIndex => Instruments.ToList().FindIndex(i => i.IsSectionDefault);

	/// <summary>
	/// True when any numbering adjustment differs from its default, so a player with SubNumber 0,
	/// no skips and no shared number reports false even if it has a DisplayNumber.
	/// </summary>
	[JsonIgnore]
	public bool HasNumbering => SubNumber != 0 || NumberWithPrevious || SkipNumbersBefore != 0 || SkipLettersBefore != 0;

	/// <summary>A player with no instruments and no labelling.</summary>
	public static PlayerSpec SectionDefault { get; } = new PlayerSpec(System.Array.Empty<InstrumentRef>());
}
