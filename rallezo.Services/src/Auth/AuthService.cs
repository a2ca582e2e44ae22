/*
 * Holds the Microsoft sign-in identifiers and helpers that turn token results into service results
 * with a guaranteed error.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using rallezo.Services.Extensions;
using rallezo.Services.Results;

namespace rallezo.Services.Auth;

/// <summary>Fixed identifiers for the licensing app's Microsoft sign-in.</summary>
public static class AuthConfig
{
    public const string ClientId = "YOUR_CLIENT_ID";
    public const string Authority = "https://login.microsoftonline.com/common";
    public static readonly string[] Scopes = ["api://YOUR_API_APP_ID/Licensing.Read"];
}

public static class AuthErrors
{
    /// <summary>
    /// Returns the result's own errors, or one Unexpected error with no arguments when it has none,
    /// so callers never get an empty list.
    /// </summary>
    public static IEnumerable<ErrorResult> Of<T>(ServiceResult<T> result) =>
        result.Errors.Count > 0 ? result.Errors : [new ErrorResult(Unexpected, Array.Empty<string>())];

    /// <summary>
    /// Wraps a token, treating null, empty or whitespace as the Unexpected error.
    /// </summary>
    public static ServiceResult<string> Token(string? accessToken) =>
        string.IsNullOrWhiteSpace(accessToken)
            ? ServiceResult<string>.Error(Unexpected)
            : ServiceResult<string>.Ok(accessToken);

    public const string Unexpected = "auth_unexpected_error";
}
