namespace rallezo.Services.Subscription.Models;

/// <summary>
/// Status codes for StorePurchase results
/// </summary>
public enum StorePurchaseStatus
{
    /// <summary>Purchase completed successfully</summary>
    Succeeded,
    
    /// <summary>Product is already purchased</summary>
    AlreadyPurchased,
    
    /// <summary>Purchase not completed (user cancelled or failed)</summary>
    NotPurchased,
    
    /// <summary>Network error occurred</summary>
    NetworkError,
    
    /// <summary>Server error occurred</summary>
    ServerError
}
