/*
 * Groups the printing settings of an exchange package: one behaviour block with printer-mode and
 * ordering flags, plus lists of papers, per-section print defaults and print configurations.
 * Members are required and init-only, so each object must be filled in completely when it is
 * created and stays fixed afterwards.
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

    public required string SinglePrinterModePrinterName { get; init; }

    public required bool PrintBumperHorn { get; init; }

    public required bool SingleFirstPageAccordion { get; init; }

    public required bool PreferMetadata { get; init; }

    public required bool SaveToMetadataOnPrint { get; init; }

    public required bool PrintFilesInReverseOrder { get; init; }

    public required bool PrintCopiesInReverseOrder { get; init; }
}

public sealed class SectionPrintDefaultDto
{
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    public required Guid SectionId { get; init; }

    public required Guid PaperId { get; init; }

    public required IReadOnlyDictionary<string, string> DisplayNames { get; init; }

    public required int DefaultNumCopies { get; init; }

    /// <summary>
    /// PrintType comes from the domain entities namespace, so the package reuses the domain
    /// enumeration directly.
    /// </summary>
    public required PrintType DefaultPrintType { get; init; }

    public required bool DefaultPrintPartNumbers { get; init; }

    /// <summary>
    /// The only optional member; when it is left unset it is null.
    /// </summary>
    public string? DeskNumberPrefix { get; init; }
}
