/*
 * Raises Splat's DebugLogger to at least the Warn level when that is the logger the resolver
 * returns. It returns false and changes nothing when the logger is of any other type or absent.
 */
using ReactiveUI;

using Splat;

namespace rallezo.Utilities;

/// <summary>
/// Keeps Splat's debug logger at the warning level at least, so that it does not write a line for everything below it.
/// </summary>
public static class ReactiveUILogging
{
    /// <summary> The logger is read from the DI <paramref name="resolver"/>. True when it is a debug logger. </summary>
    public static bool KeepToWarnings(IReadonlyDependencyResolver resolver)
    {
        if (resolver.GetService<ILogger>() is not DebugLogger debugLogger)
            return false;

        // This only ever raises the level: a logger already at Error stays at Error.
        if (debugLogger.Level < LogLevel.Warn)
            debugLogger.Level = LogLevel.Warn;

        return true;
    }
}
