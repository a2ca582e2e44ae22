using System.Diagnostics.CodeAnalysis;

namespace rallezo.Services.SettingsExchange.Models;

/// <summary>
/// Unknown is zero, so a default or unset value reads as no known platform.
/// </summary>
public enum PrintConfigurationPlatform
{
    Unknown = 0,
    Windows = 1,
    MacOS = 2,
}

/// <summary>
/// How an imported print profile's platform payload matches the operating system performing the import.
/// </summary>
public enum ImportedPrintConfigurationCompatibilityStatus
{
    /// <summary>
    /// NotAssessed is zero, so a profile that was never checked defaults to this status.
    /// </summary>
    NotAssessed = 0,
    Compatible = 1,
    CurrentPlatformPayloadMissing = 2,
    OtherPlatformPayloadOnly = 3,
    PrinterNotInstalled = 4,
    DriverVersionMismatch = 5,
    PayloadInvalid = 6,
}
