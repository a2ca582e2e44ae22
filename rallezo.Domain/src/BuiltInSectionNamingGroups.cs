/*
 * Holds fixed ids for the three built-in section-naming groups. It also defines an ensemble's name
 * in one culture, which points to its ensemble through EnsembleId in column EnsembleID.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

/// <summary>
/// Stable ids for the three built-in section-naming groups.
/// </summary>
public static class BuiltInSectionNamingGroups
{
	/// <summary>Strings group.</summary>
	public static readonly Guid StringsId = new("e2af458d-25d0-46a7-a465-b3547b2b3a31");
	/// <summary>Group for the other parts.</summary>
	public static readonly Guid OtherPartsId = new("a788e9bf-869e-4807-9e9b-ab30a1d49cab");
	/// <summary>Band group.</summary>
	public static readonly Guid BandId = new("5d0c7b2e-91a4-4f6e-8c3b-7e2a1f9d4b60");
}

/// <summary>
/// An ensemble's name in one culture.
/// </summary>
public class EnsembleName
{
	[Key]
	[Column("ID")]
	public Guid Id { get; set; }

	[Column("EnsembleID")]
	public Guid EnsembleId { get; set; }

	[ForeignKey(nameof(EnsembleId))]
	public Ensemble Ensemble { get; set; } = null!;

	/// <summary>
	/// Culture holds at most two characters, a bare code such as en or fr, and new names default to
	/// en.
	/// </summary>
	[StringLength(2)]
	public string Culture { get; set; } = "en";

	[StringLength(100)]
	public string Name { get; set; } = null!;

	public bool IsDefault { get; set; }
}
