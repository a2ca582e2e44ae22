/*
 * Read-only view of a product offered for purchase: store id, name, description, image path and a
 * price string. It also gives trial and subscription flags, a beta flag, and trial and billing
 * periods.
 */
using System;

namespace rallezo.Services.Subscription.Models;

public interface IProductModel
{
    Guid    ProductId         { get; }
    string  MicrosoftStoreId  { get; }
    string  Name              { get; }
    string  Description       { get; }
    string  ImagePath         { get; }
    string  Price             { get; }
    bool    TrialAvailable    { get; }
    bool    HasActiveTrial    { get; }
    bool    HasActiveSubscription { get; }
    bool    IsBeta            { get; }
    /// <summary>
    /// Each period is a unit string paired with a quantity, so the unit and quantity of a pair must
    /// be read together.
    /// </summary>
    string  TrialPeriodUnit   { get; }
    int     TrialPeriodQuantity { get; }
    string  BillingPeriodUnit { get; }
    int     BillingPeriodQuantity { get; }
    /// <summary>Non-null when the authenticated user has an active entitlement for this product.</summary>
    Guid?   CurrentEntitlementId { get; }
}
