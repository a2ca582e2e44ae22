/*
 * Gets a link for managing the billing of one entitlement. It fetches a Microsoft access token,
 * sends it as a bearer header with the entitlement id to the billing API, and returns the link's
 * URL. Every failure comes back as an error result, not as an exception.
 */
using Microsoft.Extensions.Logging;
using rallezo.Services.Auth;
using rallezo.Services.BillingManagement.Models;
using rallezo.Services.Extensions;
using rallezo.Services.Results;

namespace rallezo.Services.BillingManagement;

public sealed class BillingManagementService : IBillingManagementService
{
    private readonly IBillingManagementApi _api;
    private readonly IAuthService _auth;
    private readonly ILogger<IBillingManagementService> _logger;

    public BillingManagementService(IBillingManagementApi api, IAuthService auth,
        ILogger<IBillingManagementService> logger)
    {
        _api = api;
        _auth = auth;
        _logger = logger;
    }

    public async Task<ServiceResult<string>> GetManageLinkAsync(Guid entitlementId)
    {
        var tokenResult = await _auth.GetAccessTokenWithMicrosoftAsync();
        // A failed or blank token stops here, before any call is made, with the token's own errors
        // or the generic auth error.
        if (tokenResult.IsFailure || string.IsNullOrWhiteSpace(tokenResult.Data))
        {
            return ServiceResult<string>.Error(AuthErrors.Of(tokenResult));
        }

        Refit.ApiResponse<ManageBillingLinkModel> resp;
        try
        {
            resp = await _api.CreateManageLinkAsync(
                $"Bearer {tokenResult.Data}",
                new ManageBillingLinkRequest(entitlementId));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating billing management link");
            // An exception from the call itself becomes an error that carries the exception
            // message.
            return ServiceResult<string>.Error("ErrorOccurredWithMessage", new[] { ex.Message });
        }

        // Success needs a success status and a non-blank Url. Anything else becomes an error built
        // from the response's error.
        if (resp.IsSuccessStatusCode && resp.Content is not null &&
            !string.IsNullOrWhiteSpace(resp.Content.Url))
        {
            return ServiceResult<string>.Ok(resp.Content.Url);
        }

        var errorResult = resp.Error.ToErrorResult();
        _logger.LogError(errorResult);
        return ServiceResult<string>.Error(errorResult);
    }
}
