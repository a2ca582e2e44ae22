/*
 * Stores one localized name of a section, with flags for the default choice, plural form and
 * built-in rows, tied to its section by a required SectionId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class SectionName
{
    [Key, Column("ID"), StringLength(50)]
    public Guid Id { get; set; }

    [StringLength(50)]
    public string Name { get; set; } = null!;

    [Column("SectionID"), StringLength(50)]
    public Guid SectionId { get; set; }

    public bool IsDefault { get; set; }

    public bool IsPlural { get; set; }

    public bool IsBuiltIn { get; set; }

    [ForeignKey(nameof(SectionId))]
    public Section? Section { get; set; } = null!;

    // first and second character are the ISO 639-1 culture of the language (e.g. "en")
    [StringLength(2)]
    public string Culture { get; set; } = "en";
}
