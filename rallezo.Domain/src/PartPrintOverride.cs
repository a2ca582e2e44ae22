/*
 * Holds a per-part exception under one SectionPrintDefault, identified by instrument or by paper
 * and placed by DisplayIndex. Each override field is nullable, so null means that value is left as
 * the parent default sets it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class PartPrintOverride
{
    [Key]
    [Column("ID")]
    public Guid Id { get; set; }

    [Column("SectionPrintDefaultID")]
    public Guid SectionPrintDefaultId { get; set; }

    [ForeignKey(nameof(SectionPrintDefaultId))]
    public SectionPrintDefault? SectionPrintDefault { get; set; } = null;

    /// <summary>
    /// Orders this override among its siblings, since the parent's PartOverrides set keeps no
    /// order.
    /// </summary>
    public int DisplayIndex { get; set; }

    /// <summary>
    /// Both are nullable, so an override can apply without naming a part number or designation.
    /// </summary>
    public int? PartNumber   { get; set; }
    public int? Designation  { get; set; }

    // identifier: set ONE of Instrument or Paper
    [Column("InstrumentID")]
    public Guid? InstrumentId { get; set; }

    [ForeignKey(nameof(InstrumentId))]
    public Instrument? Instrument { get; set; }

    /// <summary>
    /// Both keys are nullable Guids, so the one-of rule above is not enforced by this class and has
    /// to be kept by whoever sets them.
    /// </summary>
    [Column("PaperID")]
    public Guid? PaperId { get; set; }
    [ForeignKey(nameof(PaperId))]
    public PaperUse? Paper { get; set; }

    // overrides
    public int? NumCopies          { get; set; }
    public PrintType? PrintType    { get; set; }
    public bool? PrintPartNumbers  { get; set; }

    public string? DeskNumberPrefix { get; set; }

    public CopyNumberingSettings? CopyNumbering { get; set; }
}
