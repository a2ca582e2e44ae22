/*
 * Extends the shared print settings with a System.Drawing PrinterSettings. The other six layout
 * and imposition values go unchanged to the base record, so a Windows print job carries the
 * printer configuration and the layout choices in one object.
 */
using System.Drawing.Printing;
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;
using rallezo.Services.Printing.PrintQueues;

namespace rallezo.Services.Windows.Printing.Models;

public record WindowsPrintSettingsModel(
    PrinterSettings PrinterSettings,
    PrintScaleMode ScaleMode,
    PrintAlignment Alignment,
    bool EnableTwoUpShrinkCompensation,
    ImpositionMode ImpositionMode,
    PrintableAreaCompensationMode PrintableAreaCompensationMode,
    PrintableAreaMode PrintableAreaMode)
    : PrintSettingsModel(
        ScaleMode,
        Alignment,
        EnableTwoUpShrinkCompensation,
        ImpositionMode,
        PrintableAreaCompensationMode,
        PrintableAreaMode);
