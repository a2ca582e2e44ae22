/*
 * Compatibility outcomes for an imported print configuration. NotAssessed is zero, so a default
 * value means no assessment has been made.
 */
namespace rallezo.Services.SettingsExchange.Models;

public enum ImportedPrintConfigurationCompatibilityStatus
{
    NotAssessed                   = 0,
    Compatible                    = 1,
    CurrentPlatformPayloadMissing = 2,
    OtherPlatformPayloadOnly      = 3,
    PrinterNotInstalled           = 4,
    DriverVersionMismatch         = 5,
    PayloadInvalid                = 6
}
