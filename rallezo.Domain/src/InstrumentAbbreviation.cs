/*
 * Stores one abbreviation of an instrument in one culture; an instrument can hold several, and
 * IsDefault marks the preferred one.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class InstrumentAbbreviation
{
    [Key, Column("ID"), StringLength(50)]
    public Guid Id { get; set; }

    [StringLength(50)]
    public string Name { get; set; } = null!;

    /// <summary>
    /// A non-nullable Guid makes this a required link, so every abbreviation must reference an
    /// existing instrument.
    /// </summary>
    [Column("InstrumentID"), StringLength(50)]
    public Guid InstrumentId { get; set; }

    public bool IsDefault { get; set; }

    [ForeignKey(nameof(InstrumentId))]
    public Instrument? Instrument { get; set; } = null!;

    // first and second character are the ISO 639-1 culture of the language (e.g. "en")
    [StringLength(2)]
    public string Culture { get; set; } = "en";
}
