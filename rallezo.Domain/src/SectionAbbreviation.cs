/*
 * Stores one abbreviation of a section in one culture, with flags marking the default entry and
 * built-in rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class SectionAbbreviation
{
    [Key, Column("ID"), StringLength(50)]
    public Guid Id { get; set; }

    [StringLength(50)]
    public string Name { get; set; } = null!;

    /// <summary>
    /// A non-nullable Guid makes this a required link, so every abbreviation must reference an
    /// existing section.
    /// </summary>
    [Column("SectionID"), StringLength(50)]
    public Guid SectionId { get; set; }

    public bool IsDefault { get; set; }

    public bool IsBuiltIn { get; set; }

    [ForeignKey(nameof(SectionId))]
    public Section? Section { get; set; } = null!;

    // first and second character are the ISO 639-1 culture of the language (e.g. "en")
    [StringLength(2)]
    public string Culture { get; set; } = "en";
}
