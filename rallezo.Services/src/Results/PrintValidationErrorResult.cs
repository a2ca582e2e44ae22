/*
 * Adds a flag that marks configuration errors. Equality is inherited from ErrorResult, which
 * ignores this flag.
 */
namespace rallezo.Services.Results;

public class PrintValidationErrorResult : ErrorResult
{
    public bool IsConfigurationError { get; }

    public PrintValidationErrorResult(
        bool isConfigurationError,
        string errorKey,
        params string[] errorParameters)
        : base(errorKey, errorParameters)
    {
        IsConfigurationError = isConfigurationError;
    }
}
