/*
 * Implements IUiThread by running each callback synchronously on the caller, so code that hands
 * work to a UI thread also runs where none exists.
 */
using System;

namespace rallezo.Services.Helpers;

/// <summary>
/// A UI thread with no UI thread: the calling thread is the only thread there is.
/// </summary>
/// <remarks>
/// <see cref="Run"/> runs the callback at once on the calling thread and returns only after it
/// has completed; exceptions propagate normally.
/// </remarks>
public sealed class InlineUiThread : IUiThread
{
    /// <summary>
    /// One shared instance, since the type holds no state.
    /// </summary>
    public static readonly InlineUiThread Instance = new();

    public void Run(Action action) => action();
}
