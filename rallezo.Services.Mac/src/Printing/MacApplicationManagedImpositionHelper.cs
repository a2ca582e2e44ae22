/*
 * Splits a sheet's safe area into two side-by-side cells and places a source page inside one cell.
 * GetTwoUpCells is called first to get the cells. CalculateDestinationRectInCell is then called
 * once per page, with the cell it should fill. All values are in points, and neither method keeps
 * state.
 */
using System;
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;
using SkiaSharp;

namespace rallezo.Services.Mac.Printing;

public static class MacApplicationManagedImpositionHelper
{
    public static (SKRect Left, SKRect Right) GetTwoUpCells(
        SKRect sheetSafeRect,
        float gutterPoints)
    {
        // Only the width is checked, because the split is horizontal and both cells keep the full
        // safe-area height.
        if (sheetSafeRect.Width <= gutterPoints)
        {
            throw new InvalidOperationException(
                $"Sheet safe rect is too small for two-up layout. " +
                $"sheetSafeRect={sheetSafeRect}, gutterPoints={gutterPoints:0.##}");
        }

        // For example, a safe width of 700 with a gutter of 20 gives cells 340 wide. The left cell
        // ends at Left+340 and the right cell starts at Left+360.
        float halfCellWidth = (sheetSafeRect.Width - gutterPoints) / 2f;

        SKRect left = new SKRect(
            sheetSafeRect.Left,
            sheetSafeRect.Top,
            sheetSafeRect.Left + halfCellWidth,
            sheetSafeRect.Bottom);

        // The right cell is anchored to sheetSafeRect.Right rather than adding halfCellWidth
        // again, so both cells come out the same width and the gutter is exactly gutterPoints.
        SKRect right = new SKRect(
            left.Right + gutterPoints,
            sheetSafeRect.Top,
            sheetSafeRect.Right,
            sheetSafeRect.Bottom);

        return (left, right);
    }

    public static SKRect CalculateDestinationRectInCell(
        float sourceWidthPoints,
        float sourceHeightPoints,
        SKRect targetCell,
        PrintLayoutOptions options)
    {
        SKRect contentBox = MacPrintLayoutCalculator.Inset(targetCell, options.ExtraMargins);

        if (contentBox.Width <= 0f || contentBox.Height <= 0f)
        {
            throw new InvalidOperationException(
                $"Margins leave no printable area in imposed cell. " +
                $"targetCell={targetCell}, contentBox={contentBox}");
        }

        float fitScale = Math.Min(
            contentBox.Width / sourceWidthPoints,
            contentBox.Height / sourceHeightPoints);

        // ShrinkOversizedPages never enlarges a page, because it caps the scale at 1. ActualSize draws
        // at 1:1 whatever the cell size, so the result can extend past the content box.
        float scale = options.ScaleMode switch
        {
            PrintScaleMode.FitToPage => fitScale,
            PrintScaleMode.ActualSize => 1f,
            PrintScaleMode.ShrinkOversizedPages => Math.Min(1f, fitScale),
            _ => fitScale
        };

        float drawWidth = sourceWidthPoints * scale;
        float drawHeight = sourceHeightPoints * scale;

        // Any alignment other than Center pins the page to the top-left corner of the content box.
        float x = options.Alignment switch
        {
            PrintAlignment.Center => contentBox.Left + (contentBox.Width - drawWidth) / 2f,
            _ => contentBox.Left
        };

        float y = options.Alignment switch
        {
            PrintAlignment.Center => contentBox.Top + (contentBox.Height - drawHeight) / 2f,
            _ => contentBox.Top
        };

        return SKRect.Create(x, y, drawWidth, drawHeight);
    }
}
