/*
 * Puts one page into a named cell on a sheet; a null page leaves the cell blank.
 */
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Mac.Printing.Models;

public sealed record MacSheetPagePlacement(
    RenderablePageModel? Page,
    SkiaSharp.SKRect CellRect,
    string SlotName)
{
    public bool IsBlank => Page is null;
}
