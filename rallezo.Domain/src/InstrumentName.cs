/*
 * Stores one localized name of an instrument, with flags for the default choice and for plural
 * treatment, tied to its instrument by a required InstrumentId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class InstrumentName
{
    [Key, Column("ID"), StringLength(50)]
    public Guid Id { get; set; }

    [StringLength(50)]
    public string Name { get; set; } = null!;

    [Column("InstrumentID"), StringLength(50)]
    public Guid InstrumentId { get; set; }

    /// <summary>
    /// Nothing in this class stops two names of one instrument and culture from both being default;
    /// writers of these rows have to keep that rule.
    /// </summary>
    public bool IsDefault { get; set; }

    // if the instrument has only 1 part, do we treat the instrument=part as singular or plural?
    public bool IsPlural { get; set; }

    [ForeignKey(nameof(InstrumentId))]
    public Instrument? Instrument { get; set; } = null!;

    // first and second character are the ISO 639-1 culture of the language (e.g. "en")
    [StringLength(2)]
    public string Culture { get; set; } = "en";
}
