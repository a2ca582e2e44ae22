/*
 * Turns a Refit ApiException into an ErrorResult, preferring the first error message in the JSON
 * response body and otherwise falling back to a key derived from the HTTP status code.
 */
using System;
using System.Linq;
using System.Text.Json;
using rallezo.Services.Results;
using Refit;

namespace rallezo.Services.Extensions;

public static class ApiExceptionExtensions
{
    public static ErrorResult ToErrorResult(this ApiException apiException)
    {
        if (apiException is null) return new ErrorResult("UnknownError");
        
        var jsonError = apiException?.Content;
        // With no response body there is nothing to parse, so the status code alone decides the
        // result.
        if (jsonError is null) return apiException!.StatusCode.ToErrorResult();

        try
        {
            var serviceErrors = JsonSerializer.Deserialize<ApiServiceErrors>(jsonError, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var errorMessage = serviceErrors?.Errors?.FirstOrDefault()?.Message;
            // An empty error list or a null message also falls back to the status code.
            if (errorMessage is null)
            {
                return apiException!.StatusCode.ToErrorResult();
            }
            return new ErrorResult(errorMessage);
        }
        catch (Exception)
        {
            // Malformed JSON is swallowed here, so callers still get a status-based result instead
            // of an exception.
            return apiException!.StatusCode.ToErrorResult();
        }
    }
}
