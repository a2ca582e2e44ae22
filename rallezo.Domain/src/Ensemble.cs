/*
 * Defines the ensemble entity, keyed by a Guid in column ID. It has a display order, optional
 * shorthand fields, and its culture names and sections, each paired with the dependent's Ensemble
 * reference.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

/// <summary>
/// A playing ensemble with its names and sections.
/// </summary>
public class Ensemble
{
	[Key]
	[Column("ID")]
	public Guid Id { get; set; }
	public bool IsBuiltIn { get; set; }
	public int DisplayIndex { get; set; }

	[StringLength(50)]
	public string? ShorthandKey { get; set; }

	public string? ShorthandMatches { get; set; }

	/// <summary>
	/// The collections start as empty HashSets, so items can be added without null checks.
	/// </summary>
	[InverseProperty(nameof(EnsembleName.Ensemble))]
	public ICollection<EnsembleName> Names { get; set; } = new HashSet<EnsembleName>();

	[InverseProperty(nameof(Section.Ensemble))]
	public ICollection<Section> Sections { get; set; } = new HashSet<Section>();
}
