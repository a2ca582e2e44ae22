/*
 * Stores a family's name in one culture, linked to its family through FamilyId in column FamilyID,
 * with flags for default and plural forms.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

/// <summary>
/// A family's name in one culture.
/// </summary>
public class FamilyName
{
	[Key]
	[Column("ID")]
	[StringLength(50)]
	public Guid Id { get; set; }

	[Column("FamilyID")]
	[StringLength(50)]
	public Guid FamilyId { get; set; }

	[ForeignKey(nameof(FamilyId))]
	public Family Family { get; set; } = null!;

	[StringLength(2)]
	public string Culture { get; set; } = "en";

	[StringLength(50)]
	public string Name { get; set; } = null!;

	public bool IsDefault { get; set; }
	public bool IsPlural { get; set; }
}
