/*
 * Maps an HTTP status code to an ErrorResult key.
 */
using System.Net;
using rallezo.Services.Results;

namespace rallezo.Services.Extensions;

public static class HttpStatusCodeExtensions
{
    /// <summary>
    /// 402, 401 and 403 get named keys; any other code becomes "ApiError" with its number as
    /// parameter, so 500 gives "ApiError" with "500".
    /// </summary>
    public static ErrorResult ToErrorResult(this HttpStatusCode statusCode) =>
        statusCode switch
        {
            HttpStatusCode.PaymentRequired => new ErrorResult("PaymentRequired"),
            HttpStatusCode.Unauthorized => new ErrorResult("Unauthorized"),
            HttpStatusCode.Forbidden => new ErrorResult("Forbidden"),
            _ => new ErrorResult("ApiError", ((int)statusCode).ToString())
        };
}
