using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace rallezo.Domain.Entities;

/// <summary>
/// Every configuration must point at an existing paper through PaperId.
/// </summary>
public class PrintConfiguration
{
    [Key]
    [Column("ID")]
    [StringLength(50)]
    public Guid Id { get; set; }

    public PrintType PrintType { get; set; }

    [Column("PaperID")]
    [StringLength(50)]
    public Guid PaperId { get; set; }

    public PrintScaleMode ScaleMode { get; set; }
    public PrintAlignment Alignment { get; set; }
    public ImpositionMode ImpositionMode { get; set; }
    public PrintableAreaCompensationMode PrintableAreaCompensationMode { get; set; }
    /// <summary>
    /// On by default, unlike the other flags which default to false.
    /// </summary>
    public bool EnableTwoUpShrinkCompensation { get; set; } = true;

    public PrintableAreaMode PrintableAreaMode { get; set; }

    /// <summary>Which printer name will be used when running Multiple printers printing.</summary>
    [StringLength(50)]
    public string? MultiPrinterModePrinterName { get; set; }
    /// <summary>Which printer name will be used when running Single printers printing.</summary>
    [StringLength(50)]
    public string? SinglePrinterModePrinterName { get; set; }


    /// <summary>
    /// This is a byte array used for restoring the DevMode in System.Printing.NET.
    /// </summary>
    public byte[]? DevModeArray { get; set; } = null;

    /// <summary>
    /// Used to determine if the driver properties are supported when restoring a DevMode to System.Printing.NET,
    /// because that seems to mangle the DevMode.
    /// </summary>
    [StringLength(50)]
    public string? SinglePrinterModeDriverVersion { get; set; } = null;

    /// <summary>This is a byte array used for restoring the PrintInfo in AppKit.</summary>
    public byte[]? MacArchivedPrintInfo { get; set; } = null;

    [ForeignKey("PaperId")]
    public PaperUse Paper { get; set; } = null!;
}
