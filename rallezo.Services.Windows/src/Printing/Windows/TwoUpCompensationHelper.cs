/*
 * For two-up and booklet jobs, enlarges a destination rectangle about its centre and pushes it
 * outward by the hard margin. Every other print type passes through unchanged.
 */
using System.Drawing;
using System.Drawing.Printing;
using rallezo.Domain.Entities;

namespace rallezo.Services.Printing.Windows;

public static class TwoUpCompensationHelper
{
    public static RectangleF ApplyIfNeeded(
        RectangleF destRect,
        PrintPageEventArgs e,
        PrintType printType,
        bool isLeftLogicalPage)
    {
        if (printType != PrintType.TwoUp &&
            printType != PrintType.Booklet)
        {
            return destRect;
        }

        var pageBounds = e.PageBounds;
        var pa = e.PageSettings.PrintableArea;

        // Page size over printable size, taking the smaller axis so the enlargement is uniform.
        // For example, 850/800 and 1100/1050 give about 1.048.
        var scaleX = pageBounds.Width / pa.Width;
        var scaleY = pageBounds.Height / pa.Height;
        var compensationScale = System.Math.Min(scaleX, scaleY);

        var expandedRect = ScaleAboutCenter(destRect, compensationScale);

        var hardMarginX = e.PageSettings.HardMarginX;
        var rightHardInset = pageBounds.Width - pa.Width - hardMarginX;
        // The larger of the left and right hard insets is used. Left logical pages move left and
        // right pages move right.
        var horizontalShift = System.Math.Max(hardMarginX, rightHardInset);

        var dx = isLeftLogicalPage ? -horizontalShift : horizontalShift;
        var dy = 0f;

        expandedRect.Offset(dx, dy);
        return expandedRect;
    }

    private static RectangleF ScaleAboutCenter(RectangleF rect, float scale)
    {
        var cx = rect.X + rect.Width / 2f;
        var cy = rect.Y + rect.Height / 2f;

        var w = rect.Width * scale;
        var h = rect.Height * scale;

        return new RectangleF(
            cx - w / 2f,
            cy - h / 2f,
            w,
            h);
    }
}
