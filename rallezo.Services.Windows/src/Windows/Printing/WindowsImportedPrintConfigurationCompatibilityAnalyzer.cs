/*
 * Checks imported print configurations against the printers on this Windows machine and gives each
 * one a compatibility status. AssessAsync runs Assess over the inputs synchronously and in input
 * order. It then wraps the array in an already completed task. Assess goes through an ordered
 * chain of checks and returns at the first that fails. The chain is: Windows payload present,
 * printer installed, driver version readable, driver version equal to the stored one, and finally
 * whether the interop service accepts the stored device-mode bytes.
 */
using rallezo.Services.Printing.Models;
using rallezo.Services.SettingsExchange;
using rallezo.Services.SettingsExchange.Models;

namespace rallezo.Services.Windows.Printing;

public sealed class WindowsImportedPrintConfigurationCompatibilityAnalyzer(
    IWindowsPrintInteropService printInteropService
) : IImportedPrintConfigurationCompatibilityAnalyzer
{
    /// <summary>
    /// Every assessment produced here carries this value as its TargetPlatform.
    /// </summary>
    public PrintConfigurationPlatform Platform => PrintConfigurationPlatform.Windows;

    public Task<IReadOnlyList<ImportedPrintConfigurationAssessment>> AssessAsync(
        IEnumerable<PrintConfigurationDto> configurations,
        CancellationToken cancellationToken = default)
    {
        var results = configurations
            .Select(Assess)
            .ToArray();

        return Task.FromResult<IReadOnlyList<ImportedPrintConfigurationAssessment>>(results);
    }

    private ImportedPrintConfigurationAssessment Assess(PrintConfigurationDto configuration)
    {
        var windowsSettings = configuration.WindowsDriverSettings;

        // With no Windows payload, the status tells whether only a Mac payload was imported or
        // neither. The printer name then comes from the Mac settings and is null if those are
        // missing too.
        if (windowsSettings is null)
        {
            return new ImportedPrintConfigurationAssessment
            {
                ImportedPaperId = configuration.PaperId,
                PrintType = configuration.PrintType,
                TargetPlatform = Platform,
                Status = configuration.MacDriverSettings is not null
                    ? ImportedPrintConfigurationCompatibilityStatus.OtherPlatformPayloadOnly
                    : ImportedPrintConfigurationCompatibilityStatus.CurrentPlatformPayloadMissing,
                PrinterName = configuration.MacDriverSettings?.PrinterName
            };
        }

        if (!printInteropService.PrinterExists(windowsSettings.PrinterName))
        {
            return new ImportedPrintConfigurationAssessment
            {
                ImportedPaperId = configuration.PaperId,
                PrintType = configuration.PrintType,
                TargetPlatform = Platform,
                Status = ImportedPrintConfigurationCompatibilityStatus.PrinterNotInstalled,
                PrinterName = windowsSettings.PrinterName,
                StoredDriverVersion = windowsSettings.DriverVersion
            };
        }

        // A printer that exists but whose driver version can't be read, or reads as blank, is
        // reported the same as one that isn't installed.
        var currentDriverVersion = printInteropService.TryGetDriverVersion(windowsSettings.PrinterName);

        if (string.IsNullOrWhiteSpace(currentDriverVersion))
        {
            return new ImportedPrintConfigurationAssessment
            {
                ImportedPaperId = configuration.PaperId,
                PrintType = configuration.PrintType,
                TargetPlatform = Platform,
                Status = ImportedPrintConfigurationCompatibilityStatus.PrinterNotInstalled,
                PrinterName = windowsSettings.PrinterName,
                StoredDriverVersion = windowsSettings.DriverVersion
            };
        }

        // Ordinal comparison means versions that differ only in case count as a mismatch. A null
        // stored version never equals the non-blank current one.
        if (!string.Equals(windowsSettings.DriverVersion, currentDriverVersion, StringComparison.Ordinal))
        {
            return new ImportedPrintConfigurationAssessment
            {
                ImportedPaperId = configuration.PaperId,
                PrintType = configuration.PrintType,
                TargetPlatform = Platform,
                Status = ImportedPrintConfigurationCompatibilityStatus.DriverVersionMismatch,
                PrinterName = windowsSettings.PrinterName,
                StoredDriverVersion = windowsSettings.DriverVersion,
                CurrentDriverVersion = currentDriverVersion
            };
        }

        // Only reached when the versions match, so the stored version passed here equals the
        // installed one.
        var devMode = new DevModeModel(
            printerName: windowsSettings.PrinterName,
            driverVersion: windowsSettings.DriverVersion,
            devModeArray: windowsSettings.DevModeArray
        );

        // True gives Compatible and false gives PayloadInvalid. Both cases record the stored and
        // current driver versions.
        var isDevModeTruePositive = printInteropService.IsDevModeValid(devMode, windowsSettings.PrinterName);

        return new ImportedPrintConfigurationAssessment
        {
            ImportedPaperId = configuration.PaperId,
            PrintType = configuration.PrintType,
            TargetPlatform = Platform,
            Status = isDevModeTruePositive
                ? ImportedPrintConfigurationCompatibilityStatus.Compatible
                : ImportedPrintConfigurationCompatibilityStatus.PayloadInvalid,
            PrinterName = windowsSettings.PrinterName,
            StoredDriverVersion = windowsSettings.DriverVersion,
            CurrentDriverVersion = currentDriverVersion
        };
    }
}
