/*
 * A persisted section row within a Family, with two separate orderings: its index within the
 * orchestra and its display index. Localized names and abbreviations are child rows linked by
 * SectionId, and LegacyName is marked obsolete.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class Section
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    public int SectionWithinOrchestraIndex { get; set; }
    public int SectionDisplayIndex { get; set; }
    [Column("FamilyID")]
    [StringLength(50)]
    public Guid FamilyId { get; set; }
    
    [StringLength(50)]
    [Obsolete]
    public string? LegacyName { get; set; } = null;

    [InverseProperty("Section")]
    public ICollection<SectionName> Names { get; set; } = new HashSet<SectionName>();

    [ForeignKey("FamilyId")]
    public Family Family { get; set; } = null!;

    [InverseProperty("Section")]
    public ICollection<SectionAbbreviation> Abbreviations { get; set; } = new HashSet<SectionAbbreviation>();
}
