/*
 * Pairs one page, or null for a blank slot, with its cell rectangle and slot name.
 */
using System.Drawing;
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Windows.Printing.Models;

public sealed record SheetPagePlacement(
    RenderablePageModel? Page,
    RectangleF CellRect,
    string SlotName)
{
    public bool IsBlank => Page is null;
}
