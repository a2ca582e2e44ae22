/*
 * Carries printing settings in a package: behaviour flags, the list of papers, per-section print
 * defaults with per-part overrides, and print configurations with optional per-platform driver
 * data. The records point at each other by Guid rather than by reference. Section defaults and
 * configurations name a paper through PaperId, and overrides may name an instrument through
 * InstrumentId. Nothing in these types checks that such an Id matches an entry in the package.
 */
using System;
using System.Collections.Generic;
using rallezo.Domain.Entities;

namespace rallezo.Services.SettingsExchange.Models;

public sealed class PrintingSettingsDto
{
    public required PrintingBehaviourSettingsDto Behaviour { get; init; }
    public required IReadOnlyList<PaperUseDto> Papers { get; init; }
    public required IReadOnlyList<SectionPrintDefaultDto> SectionDefaults { get; init; }
    public required IReadOnlyList<PrintConfigurationDto> Configurations { get; init; }
}

public sealed class PrintingBehaviourSettingsDto
{
    public required bool SinglePrinterMode { get; init; }
    /// <summary>
    /// Required but nullable: an initializer must set it, though null is an allowed value.
    /// </summary>
    public required string? SinglePrinterModePrinterName { get; init; }
    /// <summary>
    /// Unlike the other behaviour flags, this one is optional and nullable, so a package may leave
    /// it unset.
    /// </summary>
    public bool? PrintBumperHorn { get; init; }
    public required bool SingleFirstPageAccordion { get; init; }
    public required bool PreferMetadata { get; init; }
    public required bool SaveToMetadataOnPrint { get; init; }
    public required bool PrintFilesInReverseOrder { get; init; }
    public required bool PrintCopiesInReverseOrder { get; init; }
}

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

public sealed class SectionPrintDefaultDto
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required Guid SectionId { get; init; }
    public required Guid PaperId { get; init; }
    public required IReadOnlyDictionary<string, string> DisplayNames { get; init; }
    public required int DefaultNumCopies { get; init; }
    public required PrintType DefaultPrintType { get; init; }
    public required bool DefaultPrintPartNumbers { get; init; }
    public string? DeskNumberPrefix { get; init; }
    public CopyNumberingSettings? CopyNumbering { get; init; }
    public IReadOnlyList<PartPrintOverrideDto> PartOverrides { get; init; }
}

/// <summary>
/// Every setting except DisplayIndex is nullable, so an override may set only some fields and leave
/// the rest null; PartNumber, Designation and InstrumentId are likewise optional.
/// </summary>
public sealed class PartPrintOverrideDto
{
    public required int DisplayIndex { get; init; }
    public int? PartNumber { get; init; }
    public int? Designation { get; init; }
    public Guid? InstrumentId { get; init; }
    public Guid? PaperId { get; init; }
    public int? NumCopies { get; init; }
    public PrintType? PrintType { get; init; }
    public bool? PrintPartNumbers { get; init; }
    public string? DeskNumberPrefix { get; init; }
    public CopyNumberingSettings? CopyNumbering { get; init; }
}

public sealed class PrintConfigurationDto
{
    public required Guid Id { get; init; }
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
    /// Each platform's driver data is separate and nullable, so a configuration may hold Windows
    /// data, Mac data, both or neither.
    /// </summary>
    public WindowsPrinterDriverSettingsDto? WindowsDriverSettings { get; init; }
    public MacPrinterDriverSettingsDto? MacDriverSettings { get; init; }
}

public sealed class WindowsPrinterDriverSettingsDto
{
    public required string PrinterName { get; init; }
    public required string DriverVersion { get; init; }
    /// <summary>
    /// The driver state is kept as raw bytes alongside the named printer and DriverVersion; these
    /// types store it without reading or validating it.
    /// </summary>
    public required byte[] DevModeArray { get; init; }
}

public sealed class MacPrinterDriverSettingsDto
{
    public required string PrinterName { get; init; }
    /// <summary>
    /// Stored as opaque bytes with the printer name; as with the Windows data, nothing here
    /// interprets it.
    /// </summary>
    public required byte[] ArchivedPrintInfo { get; init; }
}
