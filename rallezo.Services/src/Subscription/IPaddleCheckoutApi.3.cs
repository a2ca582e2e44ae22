/*
 * Refit client that asks the backend to create a Paddle transaction from the request body,
 * authorised by the supplied Authorization header value.
 */
using rallezo.Services.Subscription.Models;
using Refit;

namespace rallezo.Services.Subscription;

public interface IPaddleCheckoutApi
{
    [Post("/api/paddle/transactions")]
    Task<ApiResponse<CreatePaddleTransactionModel>> CreateTransactionAsync(
        [Header("Authorization")] string authorization,
        [Body] CreatePaddleTransactionRequest request,
        CancellationToken ct = default);
}
