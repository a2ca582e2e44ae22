/*
 * Carries what a swap needs, namely the files and canvas contexts, a fallback canvas size and the
 * fonts, into each change's SwapAsync.
 */
namespace rallezo.Context.History;

using System.Collections.Generic;
using Context.Canvas;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.TextAndNumbering.Models;

public sealed record HistorySwap(
    IFilesContext Files,
    ICanvasContext Canvas,
    double CanvasWidth,
    double CanvasHeight,
    IEnumerable<FontFamilyModel> Fonts
) {
    /// <summary>
    /// The size the canvas coordinates are in, as the page on screen has it — or, when
    /// there is no page on screen, the swap's own canvas size.
    /// </summary>
    public (double Width, double Height) CanvasSizeNow() {
        // With PageIndex 2 and three pages of 600 by 800, this gives (600, 800); index 3, no
        // selected file, or a page of zero width falls back to CanvasWidth and CanvasHeight.
        var pages = Files.SelectedFile?.PageModels;
        if (pages is not null
            && Files.PageIndex >= 0
            && Files.PageIndex < pages.Count
            && pages[Files.PageIndex] is { Width: > 0, Height: > 0 } page) {
            return (page.Width, page.Height);
        }

        return (CanvasWidth, CanvasHeight);
    }
}
