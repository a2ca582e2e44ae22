/*
 * Maps a service error's level onto the logging level it is written at.
 */
using Microsoft.Extensions.Logging;

public static class ErrorLevelExtensions
{
    public static LogLevel ToLogLevel(this ErrorLevel level) => level switch
    {
        ErrorLevel.Info => LogLevel.Information,
        ErrorLevel.Warning => LogLevel.Warning,
        _ => LogLevel.Error,
    };
}
