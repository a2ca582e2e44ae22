/*
 * Lists installed printers and the default one, forwards settings editing to the interop service,
 * and turns a stored print configuration into ready-to-use PrinterSettings. Stored DEVMODE bytes
 * are applied only after IsDevModeValid confirms that the printer name and driver version still
 * match.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Settings;
using rallezo.Services.Windows.Printing.Models;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace rallezo.Services.Windows.Printing;

public class WindowsPrintService(
    IDbContextFactory<ApplicationDbContext> contextFactory,
    ISettingsService settingsService,
    ILogger<PrintService> logger,
    IWindowsPrintInteropService printInteropService,
    rallezo.Services.Metadata.IMetadataService metadataService) : PrintService<WindowsPrintSettingsModel>(contextFactory, settingsService, logger, metadataService), IWindowsPrintService
{
    private readonly IWindowsPrintInteropService _printInteropService = printInteropService;

    /// <summary>
    /// Installed printer names, sorted with the default string ordering.
    /// </summary>
    public override async Task<IEnumerable<string>> GetInstalledPrinters()
    {
        return PrinterSettings.InstalledPrinters.Cast<string>().Select(p => p).OrderBy(p => p);
    }

    public override async Task<string> GetDefaultPrinter()
    {
        // A new PrinterSettings starts on the system default printer, so its name is that
        // printer's name.
        return new PrinterSettings().PrinterName;
    }

    public override async Task OpenPrintSettingsAsync(rallezo.Models.PrintTypeModel printTypeModel)
    {
        await _printInteropService.OpenPrintSettingsAsync(printTypeModel);
    }

    /// <summary>
    /// Loads the stored configuration for this paper and print type. It returns settings built from
    /// its DEVMODE bytes plus its scaling, alignment and imposition options. It throws
    /// ServiceException when no configuration exists or when its DEVMODE no longer matches the
    /// printer or driver.
    /// </summary>
    protected override async Task<WindowsPrintSettingsModel> GetSinglePrinterModeSettingsCore(IPaper paperModel, PrintType printType)
    {
        using var context = _contextFactory.CreateDbContext();

        PrintConfiguration? printConfiguration = context.PrintConfigurations.FirstOrDefault(x =>
            x.PrintType == printType &&
            x.PaperId == paperModel.Id);

        // The name is resolved before the null check so the error can still name a printer. With
        // no configuration both lookups give null and the name comes from the app setting.
        var singlePrinterModePrinterName = printConfiguration?.SinglePrinterModePrinterName
            ?? printConfiguration?.MultiPrinterModePrinterName
            ?? await _settingsService.ReadSettingAsync<string>("PrintSettings.SinglePrinterModePrinterName");

        if (printConfiguration is null)
        {
            throw new ServiceException(
                "NoConfigurationForPrinter",
                singlePrinterModePrinterName,
                paperModel.Name,
                printType.ToString());
        }

        PrinterSettings ps = new PrinterSettings();
        ps.PrinterName = singlePrinterModePrinterName;
        // The model carries the stored single-printer name. If that is empty, validation fails and
        // ConfigurationNotValidForPrinter is thrown, even when a multi-printer name was found
        // above.
        var devModeModel = new DevModeModel(
            printConfiguration.SinglePrinterModePrinterName,
            printConfiguration.SinglePrinterModeDriverVersion,
            printConfiguration.DevModeArray);

        if (_printInteropService.IsDevModeValid(devModeModel, singlePrinterModePrinterName))
        {

            _printInteropService.WriteDevmodeFromByteArray(ps, printConfiguration.DevModeArray);

            nint ipDevMode = ps.GetHdevmode();
            try
            {
                // Writes the default page settings into a fresh DEVMODE copy and applies it to
                // both objects so they agree; the copy is then freed.
                ps.DefaultPageSettings.CopyToHdevmode(ipDevMode);
                ps.SetHdevmode(ipDevMode);
                ps.DefaultPageSettings.SetHdevmode(ipDevMode);
            }
            finally
            {
                Marshal.FreeHGlobal(ipDevMode);
            }
        }
        else
        {
            throw new ServiceException(
                "ConfigurationNotValidForPrinter",
                singlePrinterModePrinterName,
                paperModel.Name,
                printType.ToString());
        }

        return new WindowsPrintSettingsModel(
            ps,
            printConfiguration.ScaleMode,
            printConfiguration.Alignment,
            printConfiguration.EnableTwoUpShrinkCompensation,
            printConfiguration.ImpositionMode,
            printConfiguration.PrintableAreaCompensationMode,
            printConfiguration.PrintableAreaMode);
    }

    /// <summary>
    /// Usable means the saved DEVMODE still matches the given printer name and its installed driver
    /// version.
    /// </summary>
    protected override bool IsSinglePrinterConfigurationUsable(rallezo.Models.PrintTypeModel printConfiguration, string singlePrinterModePrinterName)
    {
        return _printInteropService.IsDevModeValid(printConfiguration.DevMode, singlePrinterModePrinterName);
    }

    /// <summary>
    /// Any exception is logged and reported as invalid instead of propagating.
    /// </summary>
    public override bool IsPrintSettingValid(rallezo.Models.PrintTypeModel printTypeModel)
    {
        try
        {
            return _printInteropService.IsDevModeValid(printTypeModel.DevMode, printTypeModel.SelectedPrinter);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not validate print configuration for printer {PrinterName}", printTypeModel.SelectedPrinter);
            return false;
        }
    }

    /// <summary>
    /// Applies the saved DEVMODE bytes to ps without checking the printer or driver. It throws
    /// InvalidOperationException when no DevMode is stored.
    /// </summary>
    public void RecallPrintSettings(PrinterSettings ps, rallezo.Models.PrintTypeModel printTypeModel)
    {
        if (printTypeModel.DevMode is null)
            throw new InvalidOperationException("DevModeMissing");

        _printInteropService.WriteDevmodeFromByteArray(ps, printTypeModel.DevMode.DevModeArray);
    }
}
