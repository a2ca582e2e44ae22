namespace rallezo.Services.History;

/// <summary>
/// Holds back the drawing of pages while files are being swapped under them. Holds may overlap;
/// drawing goes on once every one of them is disposed.
/// </summary>
public static class DrawingHold
{
    private static readonly object Gate = new();
    private static int _holds;
    private static TaskCompletionSource _released = ReleasedNow();

    public static IDisposable Hold()
    {
        lock (Gate)
        {
            if (_holds++ == 0)
                _released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        return new Holding();
    }

    /// <summary>
    /// Completes at once when nothing holds drawing, else when the last hold is disposed.
    /// </summary>
    public static Task WhenReleasedAsync()
    {
        lock (Gate)
            return _released.Task;
    }

    private static void Release()
    {
        TaskCompletionSource? released = null;
        lock (Gate)
        {
            if (--_holds == 0)
                released = _released;
        }

        released?.TrySetResult();
    }

    private static TaskCompletionSource ReleasedNow()
    {
        var released = new TaskCompletionSource();
        released.SetResult();
        return released;
    }

    /// <summary>
    /// One hold; disposing it again does nothing.
    /// </summary>
    private sealed class Holding : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                Release();
        }
    }
}
