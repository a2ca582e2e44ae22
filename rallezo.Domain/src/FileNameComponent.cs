/*
 * Describes one component a file-name template can use, with its token, display text, display
 * order and two flags.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

/// <summary>
/// A component available in a spelled-out file-name template, for instance <c>Title</c>.
/// <para>
/// <see cref="Token"/> (for instance <c>Title</c>) is the piece written between angle
/// brackets in the template: <c>&lt;Title&gt;</c>.
/// </para>
/// </summary>
public class FileNameComponent
{
	[Key]
	[Column("ID")]
	[StringLength(50)]
	public Guid Id { get; set; }

	/// <summary>
	/// Holds the bare token without brackets, at most 50 characters.
	/// </summary>
	[StringLength(50)]
	public string Token { get; set; } = null!;

	/// <summary>The component's display name.</summary>
	[StringLength(50)]
	public string DisplayText { get; set; } = null!;

	public int DisplayIndex { get; set; }

	public bool IsPunctuation { get; set; }

	public bool InUse { get; set; }
}
