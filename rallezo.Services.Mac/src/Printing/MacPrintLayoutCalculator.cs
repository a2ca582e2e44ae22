/*
 * Computes where a source page is drawn on a sheet, in points. Inset applies per-side margins to a
 * rectangle. CalculateDestinationRect shrinks the printable area by the settings' margins, picks a
 * scale from the scale mode, and places the scaled page by alignment. For two-up print types with
 * shrink compensation enabled, the scale that ActualSize and ShrinkOversizedPages use comes from the
 * sheet's proportions instead of being 1.
 */
using System;
using rallezo.Domain.Entities;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Printing.Models;
using SkiaSharp;

namespace rallezo.Services.Mac.Printing;

public static class MacPrintLayoutCalculator
{
    public static SKRect Inset(SKRect rect, PrintMarginsModel margins)
    {
        // The margins are not checked here, so large values can give a rectangle with zero or
        // negative size. Callers test for that.
        return new SKRect(
            rect.Left + margins.Left,
            rect.Top + margins.Top,
            rect.Right - margins.Right,
            rect.Bottom - margins.Bottom);
    }

    public static SKRect CalculateDestinationRect(
        float sourceWidthPoints,
        float sourceHeightPoints,
        SKRect printableAreaPoints,
        SKRect pageBounds,
        PrintType printType,
        MacPrintSettingsModel printSettings)
    {
        SKRect contentBox = Inset(printableAreaPoints, printSettings.Margins);

        if (contentBox.Width <= 0 || contentBox.Height <= 0)
        {
            throw new InvalidOperationException(
                $"Margins leave no printable area. " +
                $"printableAreaPoints=({printableAreaPoints.Left:0.##},{printableAreaPoints.Top:0.##},{printableAreaPoints.Right:0.##},{printableAreaPoints.Bottom:0.##}), " +
                $"margins=({printSettings.Margins.Left},{printSettings.Margins.Top},{printSettings.Margins.Right},{printSettings.Margins.Bottom}), " +
                $"contentBox=({contentBox.Left:0.##},{contentBox.Top:0.##},{contentBox.Right:0.##},{contentBox.Bottom:0.##})");
        }

        float fitScale = Math.Min(
            contentBox.Width / sourceWidthPoints,
            contentBox.Height / sourceHeightPoints);

        // Compensation applies only to the two-up print type, and only when
        // EnableTwoUpShrinkCompensation is set. For every other type the paper scale works out to
        // 1.
        bool useTwoUpCompensation =
            printType == PrintType.TwoUp
                ? printSettings.EnableTwoUpShrinkCompensation
                : false;

        // When compensated, the reference content is half the sheet height wide and the full sheet
        // width tall. On a 792x612 sheet that gives paperScaleX = 792/306 ≈ 2.59 and paperScaleY =
        // 612/792 ≈ 0.77. The smaller value, 0.77, becomes paperScale.
        float scaleablContentWidth = useTwoUpCompensation ? pageBounds.Height / 2 : pageBounds.Width;
        float scaleableContentHeigt = useTwoUpCompensation ? pageBounds.Width : pageBounds.Height;

        float paperScaleX = pageBounds.Width / scaleablContentWidth;
        float paperScaleY = pageBounds.Height / scaleableContentHeigt;
        float paperScale = Math.Min(paperScaleX, paperScaleY);

        // Any unlisted mode falls back to paperScale, the same as ActualSize. FitToPage ignores
        // compensation completely.
        float scale = printSettings.ScaleMode switch
        {
            PrintScaleMode.FitToPage => fitScale,
            PrintScaleMode.ActualSize => paperScale,
            PrintScaleMode.ShrinkOversizedPages => Math.Min(paperScale, fitScale),
            _ => paperScale
        };

        float drawWidth = sourceWidthPoints * scale;
        float drawHeight = sourceHeightPoints * scale;

        // Alignments other than Center anchor the page at the content box's top-left corner, so an
        // oversized page spills past the right and bottom.
        float x = printSettings.Alignment switch
        {
            PrintAlignment.Center => contentBox.Left + (contentBox.Width - drawWidth) / 2f,
            _ => contentBox.Left
        };

        float y = printSettings.Alignment switch
        {
            PrintAlignment.Center => contentBox.Top + (contentBox.Height - drawHeight) / 2f,
            _ => contentBox.Top
        };

        return SKRect.Create(x, y, drawWidth, drawHeight);
    }
}
