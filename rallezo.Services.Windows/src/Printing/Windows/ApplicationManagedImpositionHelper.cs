/*
 * Splits a sheet's safe rectangle into two side-by-side cells and places a source page inside one
 * cell. GetTwoUpCells divides the width around a gutter. CalculateDestinationRectInCell insets a
 * cell by the extra margins and picks a scale from the scale mode. It then puts the scaled page at
 * the content box's top-left corner or centres it. Both methods throw InvalidOperationException
 * when the geometry leaves no room.
 */
using System.Drawing;
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Printing.Windows;

public static class ApplicationManagedImpositionHelper
{
    public static (RectangleF Left, RectangleF Right) GetTwoUpCells(
        RectangleF sheetSafeRect,
        float gutterHi = 0f)
    {
        // Equality also throws, because a gutter as wide as the sheet leaves cells of zero width.
        if (sheetSafeRect.Width <= gutterHi)
        {
            throw new System.InvalidOperationException(
                $"Sheet safe rect is too small for two-up layout. " +
                $"sheetSafeRect=({sheetSafeRect.X:0.##},{sheetSafeRect.Y:0.##},{sheetSafeRect.Width:0.##},{sheetSafeRect.Height:0.##}), " +
                $"gutterHi={gutterHi:0.##}");
        }

        // Both cells share what is left after the gutter. For example, a width of 1000 with a
        // gutter of 20 gives two cells of 490.
        var cellWidth = (sheetSafeRect.Width - gutterHi) / 2f;

        var left = new RectangleF(
            sheetSafeRect.Left,
            sheetSafeRect.Top,
            cellWidth,
            sheetSafeRect.Height);

        // The right cell starts after the left cell and the gutter. In the example above it begins
        // at Left + 510 and ends exactly at the sheet's right edge.
        var right = new RectangleF(
            sheetSafeRect.Left + cellWidth + gutterHi,
            sheetSafeRect.Top,
            cellWidth,
            sheetSafeRect.Height);

        return (left, right);
    }

    public static RectangleF CalculateDestinationRectInCell(
        SizeF sourcePageHi,
        RectangleF targetCellHi,
        PrintLayoutOptions options)
    {
        var contentBox = WindowsPrintLayoutCalculator.Inset(targetCellHi, options.ExtraMargins);

        if (contentBox.Width <= 0 || contentBox.Height <= 0)
        {
            throw new System.InvalidOperationException(
                $"Margins leave no printable area inside imposed cell. " +
                $"targetCellHi=({targetCellHi.X:0.##},{targetCellHi.Y:0.##},{targetCellHi.Width:0.##},{targetCellHi.Height:0.##}), " +
                $"contentBox=({contentBox.X:0.##},{contentBox.Y:0.##},{contentBox.Width:0.##},{contentBox.Height:0.##})");
        }

        // The smaller of the two ratios makes the whole page fit. For example, a 400x600 box and
        // an 800x1000 page give 0.5 and 0.6, so the fit scale is 0.5.
        var scaleX = contentBox.Width / sourcePageHi.Width;
        var scaleY = contentBox.Height / sourcePageHi.Height;
        var fitScale = System.Math.Min(scaleX, scaleY);

        // ActualSize ignores the box and may overflow it. ShrinkOversizedPages only scales down,
        // never up. Unknown modes fall back to the fit scale.
        var scale = options.ScaleMode switch
        {
            Domain.Entities.PrintScaleMode.FitToPage => fitScale,
            Domain.Entities.PrintScaleMode.ActualSize => 1f,
            Domain.Entities.PrintScaleMode.ShrinkOversizedPages => System.Math.Min(1f, fitScale),
            _ => fitScale
        };

        var renderWidth = sourcePageHi.Width * scale;
        var renderHeight = sourcePageHi.Height * scale;

        // Any alignment other than Center pins the page to the content box's top-left corner.
        var drawX = options.Alignment == Domain.Entities.PrintAlignment.Center
            ? contentBox.X + (contentBox.Width - renderWidth) / 2f
            : contentBox.X;

        var drawY = options.Alignment == Domain.Entities.PrintAlignment.Center
            ? contentBox.Y + (contentBox.Height - renderHeight) / 2f
            : contentBox.Y;

        return new RectangleF(
            drawX,
            drawY,
            renderWidth,
            renderHeight);
    }
}
