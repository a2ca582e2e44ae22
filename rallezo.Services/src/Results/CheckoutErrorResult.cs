/*
 * Checkout failure that passes its status name, transaction id and reason to ErrorResult as
 * parameters, so they take part in equality. Null ids and reasons become empty strings in those
 * parameters, while the properties here keep the original nulls.
 */
using rallezo.Services.Subscription.Models;

namespace rallezo.Services.Results;

public sealed class CheckoutErrorResult : ErrorResult
{
    public CheckoutErrorResult(
        string errorKey,
        CheckoutReturnStatus status,
        string? transactionId = null,
        string? reason = null)
        : base(errorKey, status.ToString(), transactionId ?? "", reason ?? "")
    {
        Status = status;
        TransactionId = transactionId;
        Reason = reason;
    }

    public CheckoutReturnStatus Status { get; }
    public string? TransactionId { get; }
    public string? Reason { get; }
}
