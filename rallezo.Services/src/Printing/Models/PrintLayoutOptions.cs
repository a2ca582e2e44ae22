/*
 * Groups the scale mode, extra margins and alignment for a print layout; alignment defaults to
 * Center.
 */
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;
using rallezo.Services.Settings;

namespace rallezo.Services.Printing.Models;

public record PrintLayoutOptions(
    PrintScaleMode ScaleMode,
    PrintMarginsModel ExtraMargins,
    PrintAlignment Alignment = PrintAlignment.Center
);
