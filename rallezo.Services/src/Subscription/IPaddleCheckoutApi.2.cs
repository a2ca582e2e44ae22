/*
 * Refit client that creates a Paddle transaction with one POST, sending an Authorization header
 * and a request body; the ApiResponse wrapper holds status and content.
 */
using System.Threading;
using System.Threading.Tasks;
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
