/*
 * Gets a URL for managing billing on an entitlement. It fetches an access token, sends it as a
 * bearer header with the entitlement id to the billing API, and turns each outcome into a
 * ServiceResult rather than throwing. A missing token, an exception from the call and a response
 * without a usable Url each become an error result, and the last two are also logged.
 */
using Microsoft.Extensions.Logging;
using rallezo.Services.Auth;
using rallezo.Services.BillingManagement.Models;
using rallezo.Services.Extensions;
using rallezo.Services.Results;
using Refit;
namespace rallezo.Services.BillingManagement;

public sealed class BillingManagementService : IBillingManagementService
{
    private readonly IBillingManagementApi _api;
    private readonly IAuthService _auth;
    private readonly ILogger<IBillingManagementService> _logger;

    public BillingManagementService(IBillingManagementApi api, IAuthService auth, ILogger<IBillingManagementService> logger)
    {
        _api = api;
        _auth = auth;
        _logger = logger;
    }

    public async Task<ServiceResult<string>> GetManageLinkAsync(Guid entitlementId)
    {
        var tokenResult = await _auth.GetAccessTokenWithMicrosoftAsync();
        // A successful token result with a blank token is still treated as a failure, and its
        // errors are passed on.
        if (tokenResult.IsFailure || string.IsNullOrWhiteSpace(tokenResult.Data))
        {
            return ServiceResult<string>.Error(tokenResult.Errors);
        }

        ApiResponse<ManageBillingLinkModel> resp;
        try
        {
            resp = await _api.CreateManageLinkAsync($"Bearer {tokenResult.Data}", new ManageBillingLinkRequest(entitlementId));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating billing management link");
            return ServiceResult<string>.Error("ErrorOccurredWithMessage", ex.Message);
        }

        // This needs both a success status and a non-blank Url; anything else is reported through
        // the response's error.
        if (resp.IsSuccessStatusCode && resp.Content is { Url: not null } && !string.IsNullOrWhiteSpace(resp.Content.Url))
        {
            return ServiceResult<string>.Ok(resp.Content.Url);
        }

        var error = resp.Error.ToErrorResult();
        _logger.LogError(error);
        return ServiceResult<string>.Error(error);
    }
}
