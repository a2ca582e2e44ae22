/*
 * Declares the Windows-specific printing operations on System.Drawing PrinterSettings. These cover
 * validating, reading and writing DEVMODE data, opening the printer properties and print settings
 * dialogs, and checking whether a printer exists and its driver version.
 */
using System.Drawing.Printing;

namespace rallezo.Services.Windows.Printing
{
    public interface IWindowsPrintInteropService
    {
        bool IsDevModeValid(Services.Printing.Models.DevModeModel devModeModel, string singlePrinterModePrinterName);
        int OpenPrinterPropertiesDialog(PrinterSettings printerSettings);
        void ReadDevmodeToByteArray(PrinterSettings printerSettings, rallezo.Models.PrintTypeModel printTypeModel);
        void WriteDevmodeFromByteArray(PrinterSettings printerSettings, byte[] devModeArray);
        Task OpenPrintSettingsAsync(rallezo.Models.PrintTypeModel printTypeModel);
        bool PrinterExists(string printerName);
        string TryGetDriverVersion(string printerName);
    }
}
