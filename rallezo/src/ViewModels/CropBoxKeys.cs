/*
 * Pure functions that shift or resize a crop box by a key step, clamping the result to the page.
 */
using System;

namespace rallezo.ViewModels;

public static class CropBoxKeys
{
    public const double Step = 1, BigStep = 10, MinimumSize = 40;
    /// <summary>
    /// Max(0, …) keeps the upper bound non-negative for a box wider than the page; page 100, width
    /// 30, x 65, dx 10 gives 70.
    /// </summary>
    public static (double X, double Y) Move(double x, double y, double width, double height, double dx, double dy, double pageWidth, double pageHeight) => (Math.Clamp(x + dx, 0, Math.Max(0, pageWidth - width)), Math.Clamp(y + dy, 0, Math.Max(0, pageHeight - height)));
    /// <summary>
    /// The floor is Min(40, current size), so an already small box is never forced larger; Max
    /// keeps the ceiling at or above the floor, as Math.Clamp throws otherwise.
    /// </summary>
    public static (double Width, double Height) Resize(double x, double y, double width, double height, double dx, double dy, double pageWidth, double pageHeight) => (Math.Clamp(width + dx, Math.Min(MinimumSize, width), Math.Max(Math.Min(MinimumSize, width), pageWidth - x)), Math.Clamp(height + dy, Math.Min(MinimumSize, height), Math.Max(Math.Min(MinimumSize, height), pageHeight - y)));
}
