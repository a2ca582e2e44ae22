// Stands in for MSAL's exceptions and the error codes this stand-in raises.
namespace Microsoft.Identity.Client;

public class MsalException(string errorCode, string errorMessage) : Exception(errorMessage)
{
    public string ErrorCode { get; } = errorCode;
}

public class MsalClientException(string errorCode, string errorMessage) : MsalException(errorCode, errorMessage);

public class MsalServiceException(string errorCode, string errorMessage) : MsalException(errorCode, errorMessage);

/// <summary>Silent sign-in cannot go on: the user has to sign in interactively.</summary>
public class MsalUiRequiredException(string errorCode, string errorMessage) : MsalServiceException(errorCode, errorMessage);

public static class MsalError
{
    public const string UserNullError = "user_null";
    public const string NoTokensFoundError = "no_tokens_found";
}
