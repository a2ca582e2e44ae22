namespace rallezo.Services.Results;

/// <summary>
/// Error keys the services share; each key names its translated message.
/// </summary>
public static class ErrorCode
{
    /// <summary>A failure whose only parameter is the exception's message.</summary>
    public const string ErrorOccurredWithMessage = nameof(ErrorOccurredWithMessage);
}
