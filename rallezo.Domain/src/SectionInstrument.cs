/*
 * Join row linking one section to one instrument, reached from Section.InstrumentMemberships and
 * Instrument.Memberships; besides its two keys it holds only a built-in flag.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class SectionInstrument
{
    [Column("SectionID")]
    public Guid SectionId { get; set; }

    [Column("InstrumentID")]
    public Guid InstrumentId { get; set; }

    public bool IsBuiltIn { get; set; } // mirrors the flag on QuickInstrumentation inclusion 
    // types like Range / Accompanying are entirely derived

    [ForeignKey(nameof(SectionId))]
    public Section? Section { get; set; } = null;

    [ForeignKey(nameof(InstrumentId))]
    public Instrument? Instrument { get; set; } = null;
}
