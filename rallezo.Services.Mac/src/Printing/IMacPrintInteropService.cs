/*
 * Declares the macOS printer operations: listing printers and the default, checking a preset
 * against its printer, reading page geometry, deriving a per-job preset that can be forced to
 * landscape, and sending a PDF.
 */
using rallezo.Models;
using rallezo.Services.Mac.Printing.Models;

namespace rallezo.Services.Mac.Printing;

public interface IMacPrintInteropService
{
    Task<bool> OpenPrintSettingsAsync(PrintTypeModel printTypeModel);
    bool PrinterExists(string printerName);
    bool IsPresetValid(MacPrintPresetModel preset, string expectedPrinterName);
    Task PrintPdfJobAsync(MacPrintPresetModel preset, string pdfPath, string jobName);
    Task<IEnumerable<string>> GetInstalledPrinters();
    Task<string?> GetDefaultPrinter();

    Task<MacPageGeometryModel> GetPageGeometry(MacPrintPresetModel preset);
    Task<MacPrintPresetModel> CreateJobPresetAsync(
        MacPrintPresetModel preset,
        bool forceLandscape);
}
