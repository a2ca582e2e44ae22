/*
 * Stores one complete print setup: print type, a required paper, scaling, alignment, imposition
 * and printable-area handling, plus printer names and platform printer-settings data kept as raw
 * bytes. Enum fields start at their zero member for new rows.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

public class PrintConfiguration
{
    [Key, Column("ID"), StringLength(50)]
    public Guid Id { get; set; }

    public PrintType PrintType { get; set; }

    [Column("PaperID")]
    [StringLength(50)]
    public Guid PaperId { get; set; }

    [ForeignKey(nameof(PaperId))]
    public PaperUse? Paper { get; set; } = null;

    public PrintScaleMode ScaleMode { get; set; }

    public PrintAlignment Alignment { get; set; }

    public ImpositionMode ImpositionMode { get; set; }

    /// <summary>
    /// The only setting here given a non-default starting value: new configurations have two-up
    /// shrink compensation turned on.
    /// </summary>
    public bool EnableTwoUpShrinkCompensation { get; set; } = true;

    public PrintableAreaCompensationMode PrintableAreaCompensationMode { get; set; }

    public PrintableAreaMode PrintableAreaMode { get; set; }

    [StringLength(50)]
    public string? MultiPrinterModePrinterName { get; set; }

    [StringLength(50)]
    public string? SinglePrinterModePrinterName { get; set; }

    /// <summary>
    /// Stored byte for byte as given; nothing in this class reads or checks its contents.
    /// </summary>
    public byte[]? DevModeArray { get; set; }

    [StringLength(50)]
    public string? SinglePrinterModeDriverVersion { get; set; }

    /// <summary>
    /// Kept separately from DevModeArray, so each platform's print settings are stored as their own
    /// blob.
    /// </summary>
    public byte[]? MacArchivedPrintInfo { get; set; }
}
