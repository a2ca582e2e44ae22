namespace rallezo.Services.Subscription.Models;

/// <summary>
/// Status of the checkout completion
/// </summary>
public enum CheckoutReturnStatus
{
    /// <summary>Payment completed successfully</summary>
    Success,

    /// <summary>User cancelled the checkout</summary>
    Cancelled,

    /// <summary>An error occurred during checkout</summary>
    Error,

    /// <summary>Checkout timed out</summary>
    Timeout
}
