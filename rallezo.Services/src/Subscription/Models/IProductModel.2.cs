/*
 * Read-only product view for purchase screens, covering identity, display text, a preformatted
 * price string, trial and entitlement flags, and trial and billing periods.
 */
namespace rallezo.Services.Subscription.Models;

public interface IProductModel
{
    // Identification
    Guid ProductId { get; } // unique identifier
    string MicrosoftStoreId { get; } // Nullable

    // Metadata
    string Name { get; }
    string Description { get; }
    string ImagePath { get; } // Nullable

    // Pricing
    string Price { get; }

    // Trial & Entitlement
    bool TrialAvailable { get; }
    bool HasActiveTrial { get; }
    bool HasActiveSubscription { get; }
    bool IsBeta { get; }

    /// <summary>
    /// Each period is described by a unit and a quantity read together, for example a unit paired
    /// with its count.
    /// </summary>
    string TrialPeriodUnit { get; }
    int TrialPeriodQuantity { get; }

    string BillingPeriodUnit { get; }
    int BillingPeriodQuantity { get; }

    Guid? CurrentEntitlementId { get; }
}
