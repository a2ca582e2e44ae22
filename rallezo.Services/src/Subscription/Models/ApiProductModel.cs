/*
 * Adapts a purchasable-product DTO to IProductModel by copying its values once at construction.
 * Null store id and trial unit become empty strings. A case-insensitive search for the beta store
 * id inside the store id sets both IsBeta and the product card image path.
 */
using System;

namespace rallezo.Services.Subscription.Models;

public sealed class ApiProductModel(ProductForPurchaseModel dto) : IProductModel
{
    private const string BetaStoreId = "BETA_STORE_ID_PLACEHOLDER";

    public Guid ProductId { get; } = dto.ProductId;

    public string MicrosoftStoreId { get; } = dto.MicrosoftStoreId ?? "";

    public string Name { get; } = dto.Name;

    public string Description { get; } = dto.Description;

    /// <summary>
    /// A null store id makes the comparison false, so such products get the regular card image.
    /// </summary>
    public string ImagePath { get; } = dto.MicrosoftStoreId?.Contains(
        BetaStoreId,
        StringComparison.OrdinalIgnoreCase) == true
        ? "Assets/rallezo-beta-product-card-white-teal.png"
        : "Assets/rallezo-product-card-white-teal.png";

    public string Price { get; } = dto.Price;

    public bool HasActiveTrial { get; } = dto.HasActiveTrial;

    public bool HasActiveSubscription { get; } = dto.HasActiveSubscription;

    public bool TrialAvailable { get; } = dto.TrialAvailable;

    /// <summary>
    /// Uses the same test as ImagePath, so IsBeta and the beta image always agree.
    /// </summary>
    public bool IsBeta { get; } = dto.MicrosoftStoreId?.Contains(
        BetaStoreId,
        StringComparison.OrdinalIgnoreCase) == true;

    public string TrialPeriodUnit { get; } = dto.TrialPeriodUnit ?? "";

    public int TrialPeriodQuantity { get; } = dto.TrialPeriodQuantity;

    public string BillingPeriodUnit { get; } = dto.BillingPeriodUnit;

    public int BillingPeriodQuantity { get; } = dto.BillingPeriodQuantity;

    public Guid? CurrentEntitlementId { get; } = dto.CurrentEntitlementId;
}
