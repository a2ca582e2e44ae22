/*
 * Builds the macOS print settings for one paper and print type from the stored print
 * configuration. It also hands printer listing, default-printer lookup, the settings dialog and
 * preset checks to the injected interop service. GetSinglePrinterModeSettingsCore reads one
 * configuration row from a short-lived database context and works out which printer to name. It
 * rejects a missing configuration or a preset the interop service does not accept for that
 * printer, and otherwise wraps the stored preset and layout options into a MacPrintSettingsModel.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Models;
using rallezo.Services.Exceptions;
using rallezo.Services.Metadata;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Printing;
using rallezo.Services.Printing.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.Mac.Printing;

public class MacPrintService( IDbContextFactory<ApplicationDbContext> contextFactory, ISettingsService settingsService, ILogger<MacPrintService> logger, IMetadataService metadataService, IMacPrintInteropService macPrintInteropService ) : PrintService<MacPrintSettingsModel>( contextFactory, settingsService, logger, metadataService ), IMacPrintService
{
    private readonly IMacPrintInteropService _macPrintInteropService = macPrintInteropService;

    public override async Task OpenPrintSettingsAsync( PrintTypeModel printTypeModel )
    {
        await this._macPrintInteropService.OpenPrintSettingsAsync( printTypeModel );
    }

    /// <summary>
    /// Explicit interface member that returns the result of the inherited
    /// GetSinglePrinterModeSettings as the interface's PrintSettingsModel type.
    /// </summary>
    async Task<PrintSettingsModel> IPrintService.GetSinglePrinterModeSettings( IPaper paperModel, PrintType printType )
    {
        return await this.GetSinglePrinterModeSettings( paperModel, printType );
    }

    protected override async Task<MacPrintSettingsModel> GetSinglePrinterModeSettingsCore( IPaper paperModel, PrintType printType )
    {
        using ApplicationDbContext context = this._contextFactory.CreateDbContext();

        // If several rows share this print type and paper, the first one the query returns is
        // used.
        PrintConfiguration? printConfiguration = context.PrintConfigurations.FirstOrDefault( x =>
            x.PrintType == printType &&
            x.PaperId == paperModel.Id );

        // The printer name is resolved before the null check so that the missing-configuration
        // error can still name a printer. With no configuration, or a blank per-configuration
        // name, it falls back to the global single-printer setting.
        string printerName = string.IsNullOrWhiteSpace( printConfiguration?.MultiPrinterModePrinterName )
            ? await this._settingsService.ReadSettingAsync<string>( "PrintSettings.SinglePrinterModePrinterName" )
            : printConfiguration.MultiPrinterModePrinterName;

        if ( printConfiguration == null )
        {
            throw new ServiceException( "NoConfigurationForPrinter", [
                printerName, paperModel.Name, printType.ToString()
            ] );
        }

        // A preset is built only when both the archived print info and the single-printer name are
        // stored; otherwise null is handed to the validity check.
        MacPrintPresetModel? resolvedPreset = printConfiguration.MacArchivedPrintInfo != null && printConfiguration.SinglePrinterModePrinterName != null
            ? new MacPrintPresetModel( printConfiguration.SinglePrinterModePrinterName, printConfiguration.MacArchivedPrintInfo )
            : null;

        if ( !this._macPrintInteropService.IsPresetValid( resolvedPreset, printerName ) )
        {
            throw new ServiceException( "ConfigurationNotValidForPrinter", [
                printerName, paperModel.Name, printType.ToString()
            ] );
        }

        // Margins are always zero here; scale, alignment, imposition and printable-area options
        // come straight from the configuration row.
        return new MacPrintSettingsModel( resolvedPreset!, printConfiguration.ScaleMode, printConfiguration.Alignment, printConfiguration.EnableTwoUpShrinkCompensation, new PrintMarginsModel( 0, 0, 0, 0 ), printConfiguration.ImpositionMode, printConfiguration.PrintableAreaCompensationMode, printConfiguration.PrintableAreaMode );
    }

    protected override bool IsSinglePrinterConfigurationUsable( PrintTypeModel printConfiguration, string singlePrinterModePrinterName = null )
    {
        return this._macPrintInteropService.IsPresetValid( printConfiguration.MacPrintPreset, singlePrinterModePrinterName );
    }

    public override async Task<IEnumerable<string>> GetInstalledPrinters()
    {
        return await this._macPrintInteropService.GetInstalledPrinters();
    }

    public override async Task<string> GetDefaultPrinter()
    {
        return await this._macPrintInteropService.GetDefaultPrinter();
    }

    public override bool IsPrintSettingValid( PrintTypeModel printTypeModel )
    {
        return this._macPrintInteropService.IsPresetValid( printTypeModel.MacPrintPreset, printTypeModel.SelectedPrinter );
    }
}
