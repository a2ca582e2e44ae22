/*
 * Refit client that lists products for purchase. The currency and country codes are required query
 * values, and the postal code is optional, null by default.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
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
