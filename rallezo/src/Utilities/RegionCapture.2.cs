using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using System;

namespace rallezo.Utilities;

/// <summary>
/// Details: https://github.com/AvaloniaUI/Avalonia/blob/master/samples/ControlCatalog/ImageBrushTransitionPage.xaml.cs
/// </summary>
public static class RegionCapture
{
    public static Bitmap CaptureRegion(TopLevel topLevel, Control visualToRender, Rect selectedRegionRectangle)
    {
        // Parameters bound to the visualToRender:
        // - topLevel==MainWindow, which visualToRender.GetVisualRoot() is.
        // - selectedRegionRectangle.Size == visualToRender size, e.g. 20x30.
        //   - value not used is visualToRender.Bounds (always 0, 0, 0, 0) because overlayer MainWindow is not yet rendered at this point.

        // offset from origin (0, 0) = top left corner
        Rect region = new Rect(selectedRegionRectangle.Left + 1, selectedRegionRectangle.Top + 1, selectedRegionRectangle.Width - 2, selectedRegionRectangle.Height - 2);

        const double renderDpi = 600;
        var renderSize = new Vector(renderDpi, renderDpi);
        // Scale from the 96 DPI logical unit to 600 DPI, e.g. 600 / 96 = 6.25, so a 19x29 region
        // becomes 119x181 pixels after rounding.
        var renderScale = renderDpi / 96;

        // margin=1px (image=19x29) to remove capture rectangle around image
        RenderTargetBitmap result = new(new PixelSize(
                (int)Math.Round(region.Width * renderScale),
                (int)Math.Round(region.Height * renderScale)),
            renderSize);

        // Forcing target control size
        visualToRender.RenderTransform = new TranslateTransform(-region.Left, -region.Top);

        // Measure and arrange use the control's explicit Width and Height because its bounds are
        // not laid out yet.
        Size userControlSize = new Size(visualToRender.Width, visualToRender.Height);
        visualToRender.Measure(userControlSize);
        visualToRender.Arrange(new Rect(userControlSize));

        result.Render(visualToRender);
        visualToRender.RenderTransform = null;

        return result;
    }
}
