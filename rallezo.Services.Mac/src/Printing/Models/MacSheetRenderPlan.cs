/*
 * Placements for one sheet, plus whether another sheet follows it.
 */
using System.Collections.Generic;

namespace rallezo.Services.Mac.Printing.Models;

public sealed record MacSheetRenderPlan(
    IReadOnlyList<MacSheetPagePlacement> Placements,
    bool HasMoreSheetsAfterThis);
