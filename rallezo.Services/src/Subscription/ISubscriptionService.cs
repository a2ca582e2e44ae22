/*
 * Lists subscription products and subscribes a user to one by id, reporting progress and allowing
 * cancellation; the result is a ServiceResult holding a SubscribeResult.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using rallezo.Services.Progress.Models;
using rallezo.Services.Results;
using rallezo.Services.Subscription.Models;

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
