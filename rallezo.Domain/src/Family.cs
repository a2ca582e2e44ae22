/*
 * Defines an instrument family with a display order and its culture names. The obsolete Name
 * property is still an entity column, while current names come from Names, paired with
 * FamilyName.Family.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

/// <summary>
/// A family groups related instruments.
/// </summary>
public class Family
{
	[Key]
	[Column("ID")]
	[StringLength(50)]
	public Guid Id { get; set; }

	public int DisplayIndex { get; set; }

	/// <summary>
	/// Obsolete single-name storage; names now live in <see cref="Names"/>.
	/// </summary>
	[Obsolete]
	[StringLength(50)]
	public string Name { get; set; } = null!;

	/// <summary>The family's name in each culture.</summary>
	[InverseProperty(nameof(FamilyName.Family))]
	public ICollection<FamilyName> Names { get; set; } = new HashSet<FamilyName>();
}
