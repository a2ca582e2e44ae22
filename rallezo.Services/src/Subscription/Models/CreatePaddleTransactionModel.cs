/*
 * Immutable record pairing a created transaction's identifier with its checkout URL.
 */
namespace rallezo.Services.Subscription.Models
{
    public sealed record CreatePaddleTransactionModel(
        string TransactionId,
       string CheckoutUrl);
}
