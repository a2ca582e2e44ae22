/*
 * The four outcomes a checkout can end with, including a separate Timeout case.
 */
namespace rallezo.Services.Subscription.Models;

public enum CheckoutReturnStatus
{
    Success,
    Cancelled,
    Error,
    Timeout
}
