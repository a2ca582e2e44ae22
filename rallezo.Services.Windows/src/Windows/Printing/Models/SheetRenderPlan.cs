/*
 * Lists one sheet's page placements and flags whether another sheet follows.
 */
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Windows.Printing.Models;

public sealed record SheetRenderPlan(
    IReadOnlyList<SheetPagePlacement> Placements,
    bool HasMoreSheetsAfterThis);
