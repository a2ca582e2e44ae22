/*
 * Computes a drawing rectangle centred on the physical paper. It uses either the driver's
 * printable area or one derived from the staged file's printed page size. GetCenteredSafeRect
 * builds the paper rectangle and swaps the printable area's axes for landscape. It passes both to
 * CreateCenteredSafeRect, which mirrors the larger inset on each axis to both sides. The paper
 * rectangle starts at the negated printable-area offsets, so all coordinates are measured from the
 * printable area's corner.
 */
using System.Drawing;
using System.Drawing.Printing;
using rallezo.Domain.Entities;
using rallezo.Services.Printing.Models;

namespace rallezo.Services.Printing.Windows;

public static class WindowsPrintGeometryHelper
{
    public static RectangleF GetCenteredSafeRect(
        this PrintPageEventArgs e,
        PrintableAreaMode printableAreaMode,
        StagedPDFFileModel file)
    {
        var paperRect = GetPaperRect(e);
        var printableArea = GetPrintableArea(e, printableAreaMode, file);
        // In landscape, left/top and width/height are swapped so the printable area lines up with
        // the rotated page bounds.
        var landscapePrintableRectHardMargin = e.PageSettings.Landscape
            ? new RectangleF(printableArea.Top, printableArea.Left, printableArea.Height, printableArea.Width)
            : printableArea;

        return CreateCenteredSafeRect(paperRect, landscapePrintableRectHardMargin);
    }

    private static RectangleF GetPrintableArea(
        PrintPageEventArgs e,
        PrintableAreaMode printableAreaMode,
        StagedPDFFileModel file)
    {
        // Any mode other than DriverReported builds a synthetic area from the file's page size
        // instead.
        if (printableAreaMode == PrintableAreaMode.DriverReported)
        {
            return e.PageSettings.PrintableArea;
        }

        var widthIn = (float)file.PrintedPageSize.WidthInches;
        var heightIn = (float)file.PrintedPageSize.HeightInches;

        // Inches times 100 give hundredths of an inch, the unit of PrintableArea. A fixed inset of
        // 16 is kept on every side. For example, an 8.5x11 page gives the edges 16, 16, 834 and
        // 1084.
        var widthHi = widthIn * 100f;
        var heightHi = heightIn * 100f;

        var left = 16f;
        var top = 16f;
        var right = widthHi - 16f;
        var bottom = heightHi - 16f;

        // The third and fourth arguments are right and bottom edges, so the rectangle is built
        // from its edges.
        return RectangleF.FromLTRB(left, top, right, bottom);
    }

    /// <summary>
    /// Origin-based rectangle sized to the driver's printable area, whatever the printable area
    /// mode.
    /// </summary>
    public static RectangleF GetPrintableRect(this PrintPageEventArgs e)
    {
        return new RectangleF(0, 0, e.PageSettings.PrintableArea.Width, e.PageSettings.PrintableArea.Height);
    }

    private static RectangleF GetPaperRect(PrintPageEventArgs e)
    {
        // Negating the offsets puts the paper's corner where it lies relative to the printable
        // area's corner, and the full page bounds give the size.
        return new(
            -e.PageSettings.PrintableArea.Left,
            -e.PageSettings.PrintableArea.Top,
            e.PageBounds.Width,
            e.PageBounds.Height
        );
    }

    /// <summary>
    /// Symmetric hard-margin model:
    /// - leftInset  = printableArea.Left
    /// - topInset   = printableArea.Top
    /// - rightInset = paperRect.Width - printableArea.Width - printableArea.Left
    /// - bottomInset= paperRect.Height - printableArea.Height - printableArea.Top
    ///
    /// Then we take the max of left/right and top/bottom so the resulting
    /// safe rect remains centered inside the physical paper.
    /// </summary>
    private static RectangleF CreateCenteredSafeRect(
        RectangleF paperRect,
        RectangleF printableRect)
    {
        var leftInset = printableRect.Left;
        var topInset = printableRect.Top;

        var rightInset = paperRect.Width - printableRect.Width - printableRect.Left;
        var bottomInset = paperRect.Height - printableRect.Height - printableRect.Top;

        // Using the larger inset on both sides keeps the rectangle centred. For example, a paper
        // width of 850 with insets 25 and 15 gives a safe inset of 25 and a width of 800.
        var safeInsetX = System.Math.Max(leftInset, rightInset);
        var safeInsetY = System.Math.Max(topInset, bottomInset);

        var safeWidth = paperRect.Width - 2f * safeInsetX;
        var safeHeight = paperRect.Height - 2f * safeInsetY;

        // Throws when the doubled insets use up the paper on either axis.
        if (safeWidth <= 0 || safeHeight <= 0)
        {
            throw new System.InvalidOperationException(
                $"Target rectangle has no centered printable safe area. " +
                $"paperRect=({paperRect.X:0.##},{paperRect.Y:0.##},{paperRect.Width:0.##},{paperRect.Height:0.##}), " +
                $"printableRect=({printableRect.X:0.##},{printableRect.Y:0.##},{printableRect.Width:0.##},{printableRect.Height:0.##}), " +
                $"leftInset={leftInset:0.##}, topInset={topInset:0.##}, rightInset={rightInset:0.##}, bottomInset={bottomInset:0.##}, " +
                $"safeInsetX={safeInsetX:0.##}, safeInsetY={safeInsetY:0.##}, safeWidth={safeWidth:0.##}, safeHeight={safeHeight:0.##}");
        }

        return new RectangleF(
            paperRect.X + safeInsetX,
            paperRect.Y + safeInsetY,
            safeWidth,
            safeHeight);
    }
}
