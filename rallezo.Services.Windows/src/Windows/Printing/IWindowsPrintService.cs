/*
 * Extends both print service contracts with recalling a print type's saved settings into
 * PrinterSettings.
 */
using rallezo.Services.Printing;
using System.Drawing.Printing;

namespace rallezo.Services.Windows.Printing
{
    public interface IWindowsPrintService : IPrintService<Models.WindowsPrintSettingsModel>, IPrintService
    {
        void RecallPrintSettings(PrinterSettings ps, rallezo.Models.PrintTypeModel printTypeModel);
    }
}
