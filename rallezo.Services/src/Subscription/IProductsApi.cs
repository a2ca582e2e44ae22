/*
 * Lists products offered for purchase, optionally filtered or priced by currency, country and
 * postal code.
 */
using rallezo.Services.Subscription.Models;
using Refit;

namespace rallezo.Services.Subscription;

/// <summary>
/// Refit interface for the products-for-purchase endpoint.
/// The Authorization header is optional and is only sent when a value is given.
/// </summary>
public interface IProductsApi
{
	/// <summary>
	/// Refit leaves null query values out of the URL, so each filter can be given or omitted on its
	/// own.
	/// </summary>
	[Get("/api/products")]
	Task<ApiResponse<List<ProductForPurchaseModel>>> GetProductsAsync(
		[Header("Authorization")] string? authorization,
		[Query] string? currencyCode,
		[Query] string? countryCode,
		[Query] string? postalCode,
		CancellationToken ct);
}
