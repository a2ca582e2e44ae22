/*
 * Sends go through one shared UI-thread runner: Send wraps the ReactiveUI bus call in a delegate,
 * and the runner invokes it.
 */
using Avalonia.Threading;
using rallezo.Utilities;
using ReactiveUI;

namespace rallezo.Interactions
{
    /// <summary>
    /// Helper for sending ReactiveUI messages onto the Avalonia UI thread.
    /// </summary>
    public static class UiMessages
    {
        /// <summary>
        /// Created once when the class is first used, and shared by every Send call whatever T is.
        /// </summary>
        private static readonly AvaloniaUiThread UiThread = new();

        /// <summary>
        /// Sends <paramref name="message"/> on the Avalonia UI thread.
        /// </summary>
        public static void Send<T>(T message, string? contract)
        {
            UiThread.Run(() => MessageBus.Current.SendMessage(message, contract));
        }
    }
}
