/*
 * Logs an ErrorResult as one error-level line built from its key and parameters, with or without
 * an exception attached.
 */
using System;
using Microsoft.Extensions.Logging;
using rallezo.Services.Results;

namespace rallezo.Services.Extensions;

public static class ILoggerExtensions
{
    public static void LogError(this ILogger logger, ErrorResult errorResult)
    {
        // Parameters are joined with commas and no spaces, so key K with parameters a and b logs
        // "K | Params: a,b".
        var errorLog = errorResult.ErrorKey + " | Params: " + string.Join(',', errorResult.ErrorParameters);
        logger.LogError(errorLog);
    }
    
    public static void LogError(this ILogger logger, Exception ex, ErrorResult errorResult)
    {
        var errorLog = errorResult.ErrorKey + " | Params: " + string.Join(',', errorResult.ErrorParameters);
        logger.LogError(ex, errorLog);
    }
}
