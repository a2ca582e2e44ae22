/*
 * Creates a Paddle checkout transaction from a serialized request body and returns the created
 * transaction model.
 */
using rallezo.Services.Subscription.Models;
using Refit;

namespace rallezo.Services.Subscription;

/// <summary>
/// Refit interface for the Paddle transaction-create endpoint.
/// </summary>
public interface IPaddleCheckoutApi
{
	/// <summary>
	/// Non-success statuses come back through the ApiResponse rather than as an exception, so
	/// callers must check it.
	/// </summary>
	[Post("/api/paddle/transactions")]
	Task<ApiResponse<CreatePaddleTransactionModel>> CreateTransactionAsync(
		[Header("Authorization")] string? authorization,
		[Body(BodySerializationMethod.Serialized)] CreatePaddleTransactionRequest request,
		CancellationToken ct);
}
