/*
 * Subscription entry point: lists subscription products and runs a subscribe flow for a product
 * and user that reports progress and accepts cancellation.
 */
using rallezo.Services.Subscription.Models;
using rallezo.Services.Progress.Models;
using rallezo.Services.Results;
using Refit;
using rallezo.Services.Progress;
using rallezo.Domain.Errors;

namespace rallezo.Services.Subscription;

public interface ISubscriptionService
{
    Task<IEnumerable<IProductModel>> GetSubscriptionProductsAsync();

    Task<ServiceResult<SubscribeResult>> SubscribeAsync(
        Guid productId,
        Guid userId,
        IProgress<ProgressReportModel> progress,
        CancellationToken cancellationToken = default);
}
