/*
 * Adjusts the rectangle one logical page is drawn into for the two-up and booklet print types;
 * every other type gets the rectangle back unchanged. It scales the rectangle about its own
 * centre by how much the full page exceeds the printable area. It then moves the rectangle outward
 * by the wider side margin.
 */
using rallezo.Domain.Entities;
using SkiaSharp;

namespace rallezo.Services.Mac.Printing
{
    /// <summary>
    /// Applies modest half-page compensation for imposed manual duplex output on Mac when
    /// a margin-loss band is known from printable-rect vs full-page-rect delta.
    /// </summary>
    public static class MacTwoUpCompensationHelper
    {
        public static SKRect ApplyIfNeeded( SKRect destRect, SKRect pageRect, SKRect printableRect, PrintType printType, bool isLeftLogicalPage )
        {
            bool shouldApply = printType == PrintType.TwoUp || printType == PrintType.Booklet;

            if ( !shouldApply )
            {
                return destRect;
            }

            // A zero or negative printable size would make the ratios below divide by zero, so no
            // adjustment is made.
            if ( printableRect.Width <= 0 || printableRect.Height <= 0 )
            {
                return destRect;
            }

            float scaleX = pageRect.Width / printableRect.Width;
            float scaleY = pageRect.Height / printableRect.Height;
            // Example: page 612x792 and printable 576x756 give scaleX 1.0625 and scaleY about
            // 1.0476. The smaller value, 1.0476, keeps the aspect ratio.
            float scale = Math.Min( scaleX, scaleY );

            SKRect scaled = ScaleAboutCenter( destRect, scale );

            float leftMargin = printableRect.Left - pageRect.Left;
            float rightMargin = pageRect.Right - printableRect.Right;
            // Example: a printable rect inset 18 on the left and 12 on the right gives a band of
            // 18.
            float bandWidth = Math.Max( leftMargin, rightMargin );

            // The left page moves left and the right page moves right, so both move away from the
            // centre of the sheet.
            float shift = isLeftLogicalPage ? -bandWidth : bandWidth;
            scaled.Offset( shift, 0 );

            return scaled;
        }

        private static SKRect ScaleAboutCenter( SKRect rect, float scale )
        {
            float cx = rect.MidX;
            float cy = rect.MidY;
            float newW = rect.Width * scale;
            float newH = rect.Height * scale;

            return new SKRect( cx - newW / 2, cy - newH / 2, cx + newW / 2, cy + newH / 2 );
        }
    }
}
