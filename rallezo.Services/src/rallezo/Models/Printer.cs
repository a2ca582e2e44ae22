/*
 * Plain data holders for a print setup. PrintTypeModel gathers paper, print type, chosen printer,
 * device mode or Mac preset, and scaling, alignment, imposition and printable-area options.
 * MacPrintPresetModel pairs a printer name with stored print-info bytes.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;

namespace rallezo.Models;

public class PrintTypeModel
{
    /// <summary>
    /// The parameterless constructor leaves every property at its default until a caller sets it.
    /// </summary>
    public PrintTypeModel()
    {
    }
    public Guid Id { get; set; }
    public PaperModel PaperModel { get; set; }
    public PrintType PrintType { get; set; }
    public string? SelectedPrinter { get; set; }
    public DevModeModel? DevMode { get; set; }
    public MacPrintPresetModel? MacPrintPreset { get; set; }

    public PrintScaleMode ScaleMode {get;set;}
    public PrintAlignment Alignment { get; set; }
    public bool EnableTwoUpShrinkCompensation { get; set; }
    public ImpositionMode ImpositionMode { get; set; }
    public PrintableAreaCompensationMode PrintableAreaCompensationMode { get; set; }
    public PrintableAreaMode PrintableAreaMode { get; set; }
}

public class MacPrintPresetModel
{
    private string _printerName;
    /// <summary>
    /// Holds the array reference as passed. The constructor and setter do not copy it, so later
    /// changes to the caller's array show through here.
    /// </summary>
    private byte[] _archivedPrintInfo;

    public MacPrintPresetModel(string printerName, byte[] archivedPrintInfo)
    {
        _printerName = printerName;
        _archivedPrintInfo = archivedPrintInfo;
    }

    public string PrinterName
    {
        get => _printerName;
        set => _printerName = value;
    }

    /// <summary>
    /// The getter returns the same array instance, so writing into it changes this preset's stored
    /// bytes.
    /// </summary>
    public byte[] ArchivedPrintInfo
    {
        get => _archivedPrintInfo;
        set => _archivedPrintInfo = value;
    }
}
