/*
 * Extends the shared print settings with a preset and margins.
 */
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Mac.Printing.Models;

/// <summary>
/// Parameters matching base properties are just forwarded to the base constructor and create no
/// duplicates; only Preset and Margins become new properties.
/// </summary>
public record MacPrintSettingsModel(
    rallezo.Models.MacPrintPresetModel Preset,
    Domain.Entities.PrintScaleMode ScaleMode,
    Domain.Entities.PrintAlignment Alignment,
    bool EnableTwoUpShrinkCompensation,
    PrintMarginsModel Margins,
    Domain.Entities.ImpositionMode ImpositionMode,
    Domain.Entities.PrintableAreaCompensationMode PrintableAreaCompensationMode,
    Domain.Entities.PrintableAreaMode PrintableAreaMode)
    : PrintSettingsModel(
        ScaleMode,
        Alignment,
        EnableTwoUpShrinkCompensation,
        ImpositionMode,
        PrintableAreaCompensationMode,
        PrintableAreaMode);
