/*
 * Formats rectangles and sizes as compact text such as X=1.5,Y=0,W=10.25,H=3.
 */
using System.Drawing;

namespace rallezo.Services.Windows.Helpers
{
    public static class RectangleFormattingHelper
    {
        public static string RectToString(this RectangleF rect)
        {
            // The 0.## format keeps at most two decimals and drops trailing zeros, so 2.456 prints
            // as 2.46 and 3.0 prints as 3.
            return $"X={rect.X:0.##},Y={rect.Y:0.##},W={rect.Width:0.##},H={rect.Height:0.##}";
        }

        public static string RectToString(this Rectangle rect)
        {
            return $"X={rect.X},Y={rect.Y},W={rect.Width},H={rect.Height}";
        }

        public static string SizeToString(this SizeF size)
        {
            return $"W={size.Width:0.##},H={size.Height:0.##}";
        }
    }
}
