/*
 * Exception whose message is the error key and which also carries that key and its parameters as
 * an ErrorResult, optionally wrapping the exception that caused it.
 */
using rallezo.Services.Results;
using System;

namespace rallezo.Services;

[Serializable]
public class ServiceException : Exception
{
    public ErrorResult ErrorResult { get; }

    /// <summary>
    /// How serious the failure is; an error unless the thrower says otherwise.
    /// </summary>
    public ErrorLevel Level { get; init; } = ErrorLevel.Error;

    public ServiceException(string errorKey, params string[] errorParameters) : base(errorKey)
    {
        ErrorResult = new ErrorResult(errorKey, errorParameters);
    }

    public ServiceException(Exception innerException, string errorKey, params string[] errorParameters) : base(errorKey, innerException)
    {
        ErrorResult = new ErrorResult(errorKey, errorParameters);
    }
}
