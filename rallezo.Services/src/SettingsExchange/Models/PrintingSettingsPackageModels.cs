/*
 * Defines printing settings for a settings package: paper definitions, and print configurations
 * that refer to a paper by id. Each configuration may also carry optional, platform-specific
 * printer driver data. The validator requires paper ids to be unique. It also requires every
 * configuration's PaperId to match a paper in the same package.
 */
using rallezo.Domain.Entities;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class PaperUseDto
{
    public required Guid Id { get; init; }
    public string? BuiltInKey { get; init; }
    public required string Name { get; init; }
    public required double WidthMillimeters { get; init; }
    public required double HeightMillimeters { get; init; }
    public required PaperKind PaperKind { get; init; }
    public required PaperType PaperType { get; init; }
    public required bool IsCustom { get; init; }
    public required bool Single { get; init; }
    public required bool DoubleLong { get; init; }
    public required bool DoubleShort { get; init; }
    public required bool TwoUp { get; init; }
    public required bool Booklet { get; init; }
}

public sealed class PrintConfigurationDto
{
    public required Guid Id { get; init; }
    /// <summary>
    /// Must equal the Id of a PaperUseDto in the same package, and each (PaperId, PrintType) pair
    /// may appear only once. The validator reports an error for either violation.
    /// </summary>
    public required Guid PaperId { get; init; }
    public required PrintType PrintType { get; init; }
    public required PrintScaleMode ScaleMode { get; init; }
    public required PrintAlignment Alignment { get; init; }
    public required bool EnableTwoUpShrinkCompensation { get; init; }
    public required ImpositionMode ImpositionMode { get; init; }
    public required PrintableAreaCompensationMode PrintableAreaCompensationMode { get; init; }
    public required PrintableAreaMode PrintableAreaMode { get; init; }
    public string? MultiPrinterModePrinterName { get; init; }
    /// <summary>
    /// The two driver blocks are optional and independent, so a configuration can carry Windows
    /// settings, Mac settings, both or neither.
    /// </summary>
    public WindowsPrinterDriverSettingsDto? WindowsDriverSettings { get; init; }
    public MacPrinterDriverSettingsDto? MacDriverSettings { get; init; }
}

public sealed class WindowsPrinterDriverSettingsDto
{
    public required string PrinterName { get; init; }
    public required string DriverVersion { get; init; }
    /// <summary>
    /// System.Text.Json writes byte arrays as base64 strings, so this driver data travels through
    /// settings.json as text.
    /// </summary>
    public required byte[] DevModeArray { get; init; }
}

public sealed class MacPrinterDriverSettingsDto
{
    public required string PrinterName { get; init; }
    public required byte[] ArchivedPrintInfo { get; init; }
}
