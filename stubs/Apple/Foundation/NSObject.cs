/*
 * Stands in for Foundation's NSObject: the base of every stand-in object. Nothing native is held,
 * so disposing releases nothing.
 */
namespace Foundation;

public class NSObject : IDisposable
{
    /// <summary>
    /// The UI thread's synchronisation context stands for the main queue; without one the action
    /// runs on the thread pool.
    /// </summary>
    public void BeginInvokeOnMainThread(Action action)
    {
        (SynchronizationContext.Current ?? new SynchronizationContext()).Post(_ => action(), null);
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
}
