/*
 * Decides whether printer configurations imported from settings exchange can be used on this Mac.
 * Each configuration is checked in turn. A missing Mac driver section gives a status without
 * asking the printer service anything. Otherwise the printer must exist, and then the archived
 * print settings must pass the interop service's preset check. All results are worked out
 * synchronously, in input order, and returned as an already-completed task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Models;
using rallezo.Domain.Entities;
using rallezo.Services.SettingsExchange;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.Mac.Printing;

public sealed class MacImportedPrintConfigurationCompatibilityAnalyzer
    : IImportedPrintConfigurationCompatibilityAnalyzer
{
    private readonly IMacPrintInteropService _printInteropService;

    public MacImportedPrintConfigurationCompatibilityAnalyzer(
        IMacPrintInteropService printInteropService)
    {
        _printInteropService = printInteropService;
    }

    public PrintConfigurationPlatform Platform => PrintConfigurationPlatform.MacOS;

    public Task<IReadOnlyList<ImportedPrintConfigurationAssessment>> AssessAsync(
        IEnumerable<PrintConfigurationDto> configurations,
        CancellationToken cancellationToken = default)
    {
        // ToArray runs every assessment now, so printer lookups happen before the task is returned
        // and not when the caller enumerates.
        ImportedPrintConfigurationAssessment[] assessments = configurations
            .Select(Assess)
            .ToArray();

        return Task.FromResult<IReadOnlyList<ImportedPrintConfigurationAssessment>>(assessments);
    }

    private ImportedPrintConfigurationAssessment Assess(
        PrintConfigurationDto configuration)
    {
        MacPrinterDriverSettingsDto? macSettings = configuration.MacDriverSettings;

        // Without Mac settings, a configuration that has Windows settings is reported as from the
        // wrong platform. One with neither is reported as missing Mac settings. The printer name
        // comes from the Windows section, so it is null when that section is absent too.
        if (macSettings is null)
        {
            return new ImportedPrintConfigurationAssessment
            {
                ImportedPaperId = configuration.PaperId,
                PrintType = configuration.PrintType,
                TargetPlatform = Platform,
                Status = configuration.WindowsDriverSettings is null
                    ? ImportedPrintConfigurationCompatibilityStatus.CurrentPlatformPayloadMissing
                    : ImportedPrintConfigurationCompatibilityStatus.OtherPlatformPayloadOnly,
                PrinterName = configuration.WindowsDriverSettings?.PrinterName
            };
        }

        string printerName = macSettings.PrinterName;

        // The printer is looked up before the archive is examined, so an uninstalled printer
        // reports PrinterNotInstalled and not PayloadInvalid.
        if (!_printInteropService.PrinterExists(printerName))
        {
            return new ImportedPrintConfigurationAssessment
            {
                ImportedPaperId = configuration.PaperId,
                PrintType = configuration.PrintType,
                TargetPlatform = Platform,
                Status = ImportedPrintConfigurationCompatibilityStatus.PrinterNotInstalled,
                PrinterName = printerName
            };
        }

        MacPrintPresetModel preset = new(
            printerName: printerName,
            archivedPrintInfo: macSettings.ArchivedPrintInfo);

        // IsPresetValid also requires the preset's printer name to match printerName. Both come
        // from the same string here, so only the printer's presence and whether the archive
        // unarchives as NSPrintInfo decide the result.
        bool isUsable = _printInteropService.IsPresetValid(preset, printerName);

        return new ImportedPrintConfigurationAssessment
        {
            ImportedPaperId = configuration.PaperId,
            PrintType = configuration.PrintType,
            TargetPlatform = Platform,
            Status = isUsable
                ? ImportedPrintConfigurationCompatibilityStatus.Compatible
                : ImportedPrintConfigurationCompatibilityStatus.PayloadInvalid,
            PrinterName = printerName
        };
    }
}
