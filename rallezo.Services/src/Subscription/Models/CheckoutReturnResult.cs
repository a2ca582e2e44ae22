/*
 * Immutable record carrying a checkout return's status, transaction identifier and error reason.
 */
namespace rallezo.Services.Subscription.Models
{
    public sealed record CheckoutReturnResult(
        CheckoutReturnStatus Status,
        string TransactionId,
        string ErrorReason);
}
