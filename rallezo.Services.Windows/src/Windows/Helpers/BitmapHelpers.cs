/*
 * Copies a SkiaSharp bitmap's pixels row by row into a new GDI+ 32-bit premultiplied ARGB bitmap
 * of the same size. The GDI+ pixel buffer stays locked only during the copy.
 */
using SkiaSharp;
using System.Drawing;

namespace rallezo.Services.Windows.Helpers
{
    public static class BitmapHelpers
    {
        public static unsafe Bitmap SkBitmapToGdiBitmap(this SKBitmap skBitmap)
        {
            Bitmap gdiBitmap = new Bitmap(
                skBitmap.Width,
                skBitmap.Height,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            var bitmapData = gdiBitmap.LockBits(
                new Rectangle(0, 0, gdiBitmap.Width, gdiBitmap.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                gdiBitmap.PixelFormat);

            try
            {
                byte* src = (byte*)skBitmap.GetPixels().ToPointer();
                byte* dst = (byte*)bitmapData.Scan0.ToPointer();

                int skStride = skBitmap.Info.RowBytes;
                int gdiStride = bitmapData.Stride;
                // The two buffers may pad rows differently, so each row is addressed by its own
                // stride and only the shorter row length is copied.
                int rowBytes = Math.Min(skStride, gdiStride);

                for (int y = 0; y < skBitmap.Height; y++)
                {
                    byte* srcRow = src + y * skStride;
                    byte* dstRow = dst + y * gdiStride;

                    // The destination size argument bounds the copy to one GDI+ row.
                    Buffer.MemoryCopy(srcRow, dstRow, gdiStride, rowBytes);
                }
            }
            finally
            {
                // Runs even if the copy throws, so the bitmap is never returned while locked.
                gdiBitmap.UnlockBits(bitmapData);
            }

            return gdiBitmap;
        }
    }
}
