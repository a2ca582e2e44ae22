/*
 * Immutable record describing a purchasable product: identifiers, display text, subscription and
 * trial flags, trial and billing periods as a quantity plus a unit, and a string price.
 */
using System;

namespace rallezo.Services.Subscription.Models
{
    public sealed record ProductForPurchaseModel (Guid ProductId,
        string Sku,
        string MicrosoftStoreId,
        string Name,
        string Description,
        bool HasActiveSubscription,
        bool HasActiveTrial,
        bool TrialAvailable,
        int TrialPeriodQuantity,
        string TrialPeriodUnit,
        int BillingPeriodQuantity,
        string BillingPeriodUnit,
        string Price,
        Guid? CurrentEntitlementId);
}
