/*
 * A persisted instrument row tied to one Family and one Section by required Guid keys. Its
 * localized names and abbreviations are child rows that point back through InstrumentId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class Instrument
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    public int DisplayIndex { get; set; }

    [Column("FamilyID")]
    [StringLength(50)]
    public Guid FamilyId { get; set; }
    
    [Column("SectionID")]
    [StringLength(50)]
    public Guid SectionId { get; set; }
    /// <summary>
    /// UIC is a plain integer column with no constraint declared here.
    /// </summary>
    public int UIC { get; set; }

    [InverseProperty("Instrument")]
    public ICollection<InstrumentName> Names { get; set; } = new HashSet<InstrumentName>();
    [InverseProperty("Instrument")]
    public ICollection<InstrumentAbbreviation> Abbreviations { get; set; } = new HashSet<InstrumentAbbreviation>();

    /// <summary>
    /// These navigations are set to null! and hold nothing until the related rows are loaded.
    /// </summary>
    [ForeignKey("FamilyId")]
    public Family Family { get; set; } = null!;

    [ForeignKey("SectionId")]
    public Section Section { get; set; } = null!;

}
