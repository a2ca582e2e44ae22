/*
 * Disposes an image later, through a background-priority post on the UI thread, so dispatcher work
 * of higher priority runs before it; null is ignored.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace rallezo.Utilities
{
    public static class BitmapRelease
    {
        public static void Later(IDisposable? bitmap)
        {
            if (bitmap is null) return;
            Dispatcher.UIThread.Post(bitmap.Dispose, DispatcherPriority.Background);
        }
    }
}
