/*
 * One localized abbreviation of an Instrument, joined by InstrumentId; it has a default flag but,
 * unlike InstrumentName, no plural flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class InstrumentAbbreviation
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }
    
    [Column("InstrumentID")]
    [StringLength(50)]
    public Guid InstrumentId { get; set; }

    [StringLength(50)]
    public string Name { get; set; } = null!;
    public bool IsDefault { get; set; }

    [ForeignKey("InstrumentId")]
    public Instrument Instrument { get; set; } = null!;

    /// <summary>
    /// Culture is capped at two characters and defaults to "en".
    /// </summary>
    [StringLength(2)] 
    public string Culture { get; set; } = "en";
}
