/*
 * Runs an action on the user interface thread through one method.
 */
using Avalonia.Threading;
using System;

namespace rallezo.Services.Helpers
{
    public interface IUiThread
    {
        void Run(Action action);
    }
}
