/*
 * Finds where a source page is drawn on the sheet. The printable area is shrunk by the extra
 * margins, a scale is chosen from the scale mode, and the page is placed at the content box's
 * corner or centred. For two-up and booklet jobs with shrink compensation enabled, a machine
 * compensation scale replaces actual size. That scale is derived from the sheet compared with a
 * rotated half-sheet. Inset is also used by the application-managed imposition helper.
 */
using System.Drawing;
using System.Drawing.Printing;
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Printing.Windows;

public static class WindowsPrintLayoutCalculator
{
    /// <summary>
    /// Margins are subtracted without clamping, so large margins give a negative width or height.
    /// Both shown callers check for this and throw.
    /// </summary>
    public static RectangleF Inset(RectangleF rect, PrintMarginsModel margins)
    {
        return new RectangleF(
            x: rect.X + margins.Left,
            y: rect.Y + margins.Top,
            width: rect.Width - margins.Left - margins.Right,
            height: rect.Height - margins.Top - margins.Bottom);
    }

    public static RectangleF CalculateDestinationRect(
        SizeF sourcePageHi,
        RectangleF printableAreaHi,
        Rectangle pageBounds,
        PrintLayoutOptions options,
        PrintType printType,
        bool enableTwoUpShrinkCompensation)
    {
        var contentBox = Inset(printableAreaHi, options.ExtraMargins);

        if (contentBox.Width <= 0 || contentBox.Height <= 0)
        {
            throw new System.InvalidOperationException(
                $"Margins leave no printable area. " +
                $"printableAreaHi=({printableAreaHi.X:0.##},{printableAreaHi.Y:0.##},{printableAreaHi.Width:0.##},{printableAreaHi.Height:0.##}), " +
                $"margins=({options.ExtraMargins.Left},{options.ExtraMargins.Top},{options.ExtraMargins.Right},{options.ExtraMargins.Bottom}), " +
                $"contentBox=({contentBox.X:0.##},{contentBox.Y:0.##},{contentBox.Width:0.##},{contentBox.Height:0.##})");
        }

        // The smaller ratio fits the whole page inside the content box.
        var scaleX = contentBox.Width / sourcePageHi.Width;
        var scaleY = contentBox.Height / sourcePageHi.Height;
        var fitScale = System.Math.Min(scaleX, scaleY);

        var usesTwoUp = printType == PrintType.TwoUp ||
                        printType == PrintType.Booklet;

        var useTwoUpCompensation = usesTwoUp && enableTwoUpShrinkCompensation;

        // With compensation, the logical page is half the sheet's height wide and the sheet's
        // width tall, which is the sheet rotated and halved. Without it, the logical page is the
        // sheet itself.
        var logicalPageWidth = useTwoUpCompensation
            ? pageBounds.Height / 2f
            : pageBounds.Width;

        var logicalPageHeight = useTwoUpCompensation
            ? pageBounds.Width
            : pageBounds.Height;

        // For example, bounds of 850x1100 give a logical page of 550x850 and ratios of about 1.545
        // and 1.294, so the scale is 1.294. Without compensation both ratios are 1.
        var machineScaleX = pageBounds.Width / logicalPageWidth;
        var machineScaleY = pageBounds.Height / logicalPageHeight;
        var machineCompensationScale = System.Math.Min(machineScaleX, machineScaleY);

        // ActualSize and unknown modes use the machine compensation, which is 1 when compensation
        // is off. ShrinkOversizedPages caps that at the fit scale.
        var scale = options.ScaleMode switch
        {
            PrintScaleMode.FitToPage => fitScale,
            PrintScaleMode.ActualSize => machineCompensationScale,
            PrintScaleMode.ShrinkOversizedPages => System.Math.Min(machineCompensationScale, fitScale),
            _ => machineCompensationScale
        };

        var renderWidth = sourcePageHi.Width * scale;
        var renderHeight = sourcePageHi.Height * scale;

        // Non-centre alignment pins the page to the top-left, so a render larger than the box
        // overflows to the right and downward.
        var drawX = options.Alignment == PrintAlignment.Center
            ? contentBox.X + (contentBox.Width - renderWidth) / 2f
            : contentBox.X;

        var drawY = options.Alignment == PrintAlignment.Center
            ? contentBox.Y + (contentBox.Height - renderHeight) / 2f
            : contentBox.Y;

        return new RectangleF(
            drawX,
            drawY,
            renderWidth,
            renderHeight);
    }
}
