/*
 * Refit client listing purchasable products. Currency and country codes are required query values,
 * and a null postal code is left out of the query string.
 */
using rallezo.Services.Subscription.Models;
using Refit;

namespace rallezo.Services.Subscription;

public interface IProductsApi
{
    [Get("/api/products")]
    Task<ApiResponse<List<ProductForPurchaseModel>>> GetProductsAsync(
        [Header("Authorization")] string authorization,
        [Query] string currencyCode,
        [Query] string countryCode,
        [Query] string? postalCode = null,
        CancellationToken ct = default);
}
