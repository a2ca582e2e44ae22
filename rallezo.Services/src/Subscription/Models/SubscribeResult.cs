/*
 * Immutable record with the same three fields as CheckoutReturnResult: status, transaction ID and
 * error reason.
 */
namespace rallezo.Services.Subscription.Models
{
    public sealed record SubscribeResult(CheckoutReturnStatus Status, string TransactionId, string ErrorReason);
}
