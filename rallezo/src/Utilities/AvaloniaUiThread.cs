/*
 * Runs an action synchronously on the Avalonia UI thread: it calls the action directly when
 * already on that thread, and otherwise blocks on a dispatcher invoke.
 */
using Avalonia.Threading;
using rallezo.Services.Helpers;

namespace rallezo.Utilities
{
    public sealed class AvaloniaUiThread : IUiThread
    {
        public void Run(Action action)
        {
            if (Dispatcher.UIThread.CheckAccess())
            {
                action();
                return;
            }
            Dispatcher.UIThread.Invoke(action);
        }
    }
}
