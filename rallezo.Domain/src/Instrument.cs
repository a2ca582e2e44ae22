/*
 * Represents one instrument, linked to a family through FamilyId and owning its localized names
 * and abbreviations, which point back through their own Instrument navigation. Section membership
 * is held as SectionInstrument join rows, not a direct many-to-many link.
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

    [Column("FamilyID")]
    [StringLength(50)]
    public Guid FamilyId { get; set; }

    public int UIC { get; set; }

    /// <summary>
    /// InverseProperty pairs this set with InstrumentName.Instrument, so EF Core treats them as two
    /// ends of one relationship rather than two.
    /// </summary>
    [InverseProperty(nameof(InstrumentName.Instrument))]
    public ICollection<InstrumentName> Names { get; set; } =
        new HashSet<InstrumentName>();
    [InverseProperty(nameof(InstrumentAbbreviation.Instrument))]
    public ICollection<InstrumentAbbreviation> Abbreviations { get; set; } =
        new HashSet<InstrumentAbbreviation>();

    [ForeignKey(nameof(FamilyId))]
    public Family? Family { get; set; } = null;

    [InverseProperty(nameof(SectionInstrument.Instrument))]
    public ICollection<SectionInstrument> Memberships { get; set; } =
        new HashSet<SectionInstrument>();
}
