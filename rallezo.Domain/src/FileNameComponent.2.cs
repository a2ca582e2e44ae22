/*
 * One selectable piece of a file name: an optional token and display text, a sort position, a
 * punctuation flag and an in-use flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class FileNameComponent
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    /// <summary>
    /// Both strings start out null and are capped at 50 characters.
    /// </summary>
    [StringLength(50)]
    public string? Token { get; set; } = null;

    [StringLength(50)]
    public string? DisplayText { get; set; } = null;

    public int DisplayIndex { get; set; }
    public bool IsPunctuation { get; set; }
    public bool InUse { get; set; }
}
