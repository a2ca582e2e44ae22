/*
 * Works out the paper rectangle, printable rectangle and a centered safe rectangle in points for a
 * page. In DriverReported mode the driver-reported geometry is used and the file is
 * ignored. In any other mode the paper size comes from the staged file's printed page size, and
 * the printable area is estimated by a fixed inset on every side. GetCenteredSafeRect combines the
 * two, so that content placed in the result sits symmetrically on the sheet.
 */
using System;
using rallezo.Domain.Entities;
using rallezo.Services.Mac.Printing.Models;
using rallezo.Services.Printing.Models;
using SkiaSharp;

namespace rallezo.Services.Mac.Printing;

public static class MacPrintGeometryHelper
{
    public const float DefaultEstimatedInsetPoints = 11.52f;

    public static SKRect GetCenteredSafeRect(
        MacPageGeometryModel pageGeometry,PrintableAreaMode printableAreaMode,StagedPDFFileModel file
    )
    {
        SKRect paperRect = GetPaperRect(pageGeometry, printableAreaMode, file);
        SKRect printableRect = GetPrintableRect(pageGeometry, printableAreaMode, file);

        return CreateCenteredSafeRect(paperRect, printableRect);
    }

    public static SKRect GetPrintableRect(MacPageGeometryModel pageGeometry, PrintableAreaMode printableAreaMode, StagedPDFFileModel file)
    {
        // Driver geometry is taken as given, with its edges measured from the paper origin.
        if (printableAreaMode == PrintableAreaMode.DriverReported)
        {
            return new SKRect(
                (float)pageGeometry.PrintableLeftPoints,
                (float)pageGeometry.PrintableTopPoints,
                (float)pageGeometry.PrintableRightPoints,
                (float)pageGeometry.PrintableBottomPoints);
        }

        // The estimated printable area is the paper rectangle shrunk by
        // DefaultEstimatedInsetPoints on all four sides, so it is always centered already.
        var paperRect = GetPaperRect(pageGeometry, printableAreaMode, file);
        float estimatedInset = DefaultEstimatedInsetPoints;

        return new SKRect(
            paperRect.Left + estimatedInset,
            paperRect.Top + estimatedInset,
            paperRect.Right - estimatedInset,
            paperRect.Bottom - estimatedInset
        );
    }
    public static SKRect GetPaperRect(MacPageGeometryModel pageGeometry, PrintableAreaMode printableAreaMode, StagedPDFFileModel file)
    {
        if (printableAreaMode == PrintableAreaMode.DriverReported)
        {
            return SKRect.Create(
                0f,
                0f,
                (float)pageGeometry.PaperWidthPoints,
                (float)pageGeometry.PaperHeightPoints);
        }

        // The page size is converted from inches to points at 72 points per inch. Width and height
        // are swapped for landscape so that the rectangle matches the sheet orientation.
        float paperWidth = (float)(file.PrintedPageSize.WidthInches * 72.0);
        float paperHeight = (float)(file.PrintedPageSize.HeightInches * 72.0);

        if (pageGeometry.IsLandscape)
        {
            (paperWidth, paperHeight) = (paperHeight, paperWidth);
        }

        return SKRect.Create(0f, 0f, paperWidth, paperHeight);
    }
    /// <summary>
    /// The insets assume paperRect starts at (0,0), which GetPaperRect always returns, so
    /// printableRect.Left and printableRect.Top are already the left and top margins.
    /// </summary>
    private static SKRect CreateCenteredSafeRect(
        SKRect paperRect,
        SKRect printableRect)
    {
        float leftInset = printableRect.Left;
        float topInset = printableRect.Top;
        float rightInset = paperRect.Width - printableRect.Width - printableRect.Left;
        float bottomInset = paperRect.Height - printableRect.Height - printableRect.Top;

        // The larger of each pair of opposite margins is used on both sides. For example, on paper
        // 612 wide with printable left 18 and right 600, the left inset is 18 and the right is 12.
        // That gives a safe x of 18 and a width of 612-36=576.
        float safeInsetX = Math.Max(leftInset, rightInset);
        float safeInsetY = Math.Max(topInset, bottomInset);

        float widthPt = paperRect.Width - (2f * safeInsetX);
        float heightPt = paperRect.Height - (2f * safeInsetY);

        // This throws when the enlarged symmetric margins use up the whole width or height. The
        // message carries every intermediate value for diagnosis.
        if (widthPt <= 0f || heightPt <= 0f)
        {
            throw new InvalidOperationException(
                $"Target rectangle has no centered printable safe area. " +
                $"paperRect=({paperRect.Left:0.##},{paperRect.Top:0.##},{paperRect.Right:0.##},{paperRect.Bottom:0.##}), " +
                $"printableRect=({printableRect.Left:0.##},{printableRect.Top:0.##},{printableRect.Right:0.##},{printableRect.Bottom:0.##}), " +
                $"leftInset={leftInset:0.##}, topInset={topInset:0.##}, rightInset={rightInset:0.##}, bottomInset={bottomInset:0.##}, " +
                $"safeInsetX={safeInsetX:0.##}, safeInsetY={safeInsetY:0.##}, safeWidth={widthPt:0.##}, safeHeight={heightPt:0.##}");
        }

        return SKRect.Create(
            paperRect.Left + safeInsetX,
            paperRect.Top + safeInsetY,
            widthPt,
            heightPt);
    }
}
