/*
 * Fetches and updates the current user through IUserApi and keeps IUserCache in step with what the
 * server returns. A successful response with a body is saved to the cache and returned as Ok. A
 * 401 or 403 (and, for reads, also 404) clears the cache. Other outcomes become ServiceResult
 * errors. Only GetUserAsync falls back to the cache, and only when the HTTP call throws rather
 * than returning an error status.
 */
using Microsoft.Extensions.Logging;
using rallezo.Services.Extensions;
using rallezo.Services.Results;
using rallezo.Services.User.Models;
using Refit;
using System.Net;

namespace rallezo.Services.User;

public sealed class UserService : IUserService
{
    private readonly IUserApi _api;
    private readonly IUserCache _userCache;
    private readonly ILogger<IUserService> _logger;

    public UserService(IUserApi api, IUserCache userCache, ILogger<IUserService> logger)
    {
        _api = api;
        _userCache = userCache;
        _logger = logger;
    }

    public async Task<ServiceResult<UserModel>> GetUserAsync(string accessToken)
    {
        ApiResponse<UserModel?> resp;

        try
        {
            // The raw token gets the "Bearer " prefix here, so callers pass the token alone.
            resp = await _api.GetAsync($"Bearer {accessToken}");
        }
        catch (Exception ex)
        {
            // Try cache
            var cached = await _userCache.TryLoadAsync();
            // When the call throws (for example, with no network) and a user is cached, that copy
            // is returned as Ok. Callers cannot tell it from fresh data, and nothing is logged.
            if (cached is not null)
            {
                // Return the cached data as Ok.
                return ServiceResult<UserModel>.Ok(cached);
            }

            _logger.LogError(ex, "Failed to get user");
            // Reached only when the call threw and nothing is cached; the exception message is
            // passed as the error's argument.
            return ServiceResult<UserModel>.Error("ErrorOccurredWithMessage", ex.Message);
        }

        // Happy path
        if (resp.IsSuccessStatusCode && resp.Content is not null)
        {
            try
            {
                // A failed cache write is logged and swallowed, and the fresh server data is still
                // returned as Ok.
                await _userCache.SaveAsync(resp.Content!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save user to local cache");
            }

            return ServiceResult<UserModel>.Ok(resp.Content);
        }

        // Unauthorized / Forbidden / Not found — clear cached session, business error
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
        {
            // Clearing on these statuses stops a later offline read from serving a user the server
            // has just refused. A 500, by contrast, leaves the cache as it is.
            try { await _userCache.ClearAsync(); } catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear local user cache");
            }
        }
        // Every response that is not a success with a body ends here, whether or not the cache was
        // cleared.
        var errorResult = resp.Error.ToErrorResult();
        _logger.LogError(errorResult);
        return ServiceResult<UserModel>.Error(errorResult);
    }
    
    public async Task<ServiceResult<UserModel>> UpdateUserAsync(string accessToken, UpdateUserRequest request)
    {
        ApiResponse<UserModel?> resp;

        try
        {
            // Same "Bearer " prefixing as GetUserAsync.
            resp = await _api.UpdateAsync($"Bearer {accessToken}", request);
        }
        catch (Exception ex)
        {
            // Unlike GetUserAsync, there is no cache fallback, so a thrown update always comes
            // back as an error.
            _logger.LogError(ex, "Failed to update user with");
            return ServiceResult<UserModel>.Error("ErrorOccurredWithMessage", ex.Message);
        }

        // Happy path
        if (resp.IsSuccessStatusCode && resp.Content is not null)
        {
            try
            {
                // Saving the server's returned user, not the request, keeps the cache in line with
                // what the server accepted.
                await _userCache.SaveAsync(resp.Content!);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save user to local cache");
            }

            return ServiceResult<UserModel>.Ok(resp.Content);
        }

        // Unauthorized / Forbidden — clear cached session, business error
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // 404 is not in this list, so an update answered with not-found keeps the cached user.
            try { await _userCache.ClearAsync(); } catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to clear local user cache");
            }
        }

        // Any other failed or bodiless response is converted and logged the same way as in
        // GetUserAsync.
        var errorResult = resp.Error.ToErrorResult();
        _logger.LogError(errorResult);
        return ServiceResult<UserModel>.Error(errorResult);
    }

}
