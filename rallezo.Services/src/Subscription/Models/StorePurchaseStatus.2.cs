namespace rallezo.Services.Subscription.Models;

/// <summary>
/// Only Succeeded and AlreadyPurchased mean the user holds the item afterwards.
/// </summary>
public enum StorePurchaseStatus
{
    /// <summary>The purchase transaction was completed.</summary>
    Succeeded,

    /// <summary>The user already owns this add-on item; no new transaction needed.</summary>
    AlreadyPurchased,

    /// <summary>The user declined the purchase prompt.</summary>
    NotPurchased,

    /// <summary>A network connectivity error prevented the purchase from completing.</summary>
    NetworkError,

    /// <summary>A server-side error caused the purchase to fail.</summary>
    ServerError
}
