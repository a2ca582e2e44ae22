/*
 * Renders a rectangular region of a control into a 600-DPI bitmap. CapturedArea rounds the
 * region's size to whole pixels at that resolution, and the bitmap is sized from the result. The
 * control is then translated by minus the region's corner, optionally clipped to an even-odd
 * outline, laid out and rendered. Its previous clip and transform are always restored. The
 * returned bitmap belongs to the caller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

using rallezo.Services.Editor;

namespace rallezo.Utilities;

/// <summary>
/// Renders just a region of some control into a bitmap - tightly, with no margin around it.
///
/// The control is shifted out of the way by how far the region starts and rendered at the region's size, which clips it to
/// what is wanted. The region's size is rounded to whole pixels at the capture's resolution first.
/// </summary>
public static class RegionCapture
{
    private const double Dpi = 600;

    /// <summary>
    /// 600 / 96 = 6.25 bitmap pixels per device-independent unit.
    /// </summary>
    private const double Scale = Dpi / 96;

    /// <param name="visualToRender">
    /// The control to be drawn.
    /// </param>
    /// <param name="pageOutline">
    /// When given, the control is clipped to these rings while it renders.
    /// </param>
    public static Bitmap CaptureRegion(TopLevel? topLevel, Control visualToRender, Rect selectedRegionRectangle, IReadOnlyList<IReadOnlyList<LinePoint>>? pageOutline = null)
    {
        // For example, a width of 10.05 units gives 10.05 × 6.25 = 62.8125, which rounds to 63
        // pixels, and 63 / 6.25 = 10.08 units. The bitmap below is then 63 pixels wide.
        var rectangle = CapturedArea(selectedRegionRectangle);

        var renderTargetBitmap = new RenderTargetBitmap(
            new PixelSize((int)Math.Round(rectangle.Width * Scale), (int)Math.Round(rectangle.Height * Scale)),
            new Vector(Dpi, Dpi));

        // The control's own clip and transform are put back afterwards however it went: capturing has to leave the
        // control as it was, whether the capture did or not.
        var clip = visualToRender.Clip;
        var utility = visualToRender.RenderTransform;

        try
        {
            if (pageOutline is not null && pageOutline.Count > 0)
                visualToRender.Clip = OutlineGeometry(pageOutline);

            // Shifted out of the way by the selection's corner.
            visualToRender.RenderTransform = new TranslateTransform(-rectangle.Left, -rectangle.Top);

            var size = new Size(visualToRender.Width, visualToRender.Height);

            // Measure and Arrange use the control's explicit Width and Height properties, not its
            // current bounds. The control is laid out at full size, so only the part the
            // translation moves into the bitmap's extent ends up in the image.
            visualToRender.Measure(size);

            visualToRender.Arrange(new Rect(size));

            renderTargetBitmap.Render(visualToRender);
        }
        catch
        {
            // Nobody holds the bitmap once the exception is on its way: disposing it here keeps it from leaking.
            renderTargetBitmap.Dispose();

            throw;
        }
        finally
        {
            visualToRender.RenderTransform = utility;
            visualToRender.Clip = clip;
        }

        return renderTargetBitmap;
    }

    /// <summary>
    /// The part of <paramref name="selectedRegionRectangle"/> <see cref="CaptureRegion"/> will render: its corner as it is, its width and
    /// height rounded to whole pixels at the capture's resolution.
    /// </summary>
    public static Rect CapturedArea(Rect selectedRegionRectangle) => new(
        selectedRegionRectangle.Left,
        selectedRegionRectangle.Top,
        Math.Round(selectedRegionRectangle.Width * Scale) / Scale,
        Math.Round(selectedRegionRectangle.Height * Scale) / Scale);

    /// <summary>
    /// One closed figure for each ring of <paramref name="outline"/> that has points, filled by the even-odd rule.
    /// </summary>
    private static StreamGeometry OutlineGeometry(IReadOnlyList<IReadOnlyList<LinePoint>> outline)
    {
        var geometry = new StreamGeometry();

        using (var context = geometry.Open())
        {
            // Under the even-odd rule, a ring that lies inside another ring becomes a hole.
            context.SetFillRule(FillRule.EvenOdd);

            // Empty rings are skipped, because ring[0] below needs at least one point.
            foreach (var ring in outline.Where(r => r.Count > 0))
            {
                context.BeginFigure(new Point(ring[0].X, ring[0].Y), true);

                foreach (var point in ring.Skip(1))
                    context.LineTo(new Point(point.X, point.Y), true);

                // Passing true closes each ring back to its first point, so callers need not
                // repeat that point.
                context.EndFigure(true);
            }
        }

        return geometry;
    }
}
