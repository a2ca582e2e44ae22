/*
 * Coordinates the user's session across authentication, the remote user service, a local user
 * cache, the license token store and the shared session context. Loads and refreshes take the user
 * from the cache or the service and write it into the context only when they succeed with data;
 * the context is where other code reads the current user. Network status decides whether a refresh
 * falls back to the cache, and it blocks profile saves while offline. Sign-out runs the auth
 * sign-out first and only then clears the local stores and the context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using rallezo.Services.Auth;
using rallezo.Services.Extensions;
using rallezo.Services.License;
using rallezo.Services.Network;
using rallezo.Services.Results;
using rallezo.Services.User.Models;

namespace rallezo.Services.User;

public sealed class UserSessionManager : IUserSessionManager
{
    private readonly IAuthService _authService;
    private readonly IUserService _userService;
    private readonly IUserCache _userCache;
    private readonly IUserSessionContext _userSessionContext;
    private readonly INetworkStatus _networkStatus;
    private readonly ILicenseTokenStore _licenseTokenStore;
    private readonly ILogger<IUserSessionManager> _logger;

    public IUserSessionContext UserSessionContext => _userSessionContext;

    public bool IsOnline => _networkStatus.IsOnline;

    public IObservable<bool> IsOnlineChanged => _networkStatus.IsOnlineChanged;

    public UserSessionManager(
        IAuthService authService,
        IUserService userService,
        IUserCache userCache,
        IUserSessionContext context,
        INetworkStatus network,
        ILicenseTokenStore licenseTokenStore,
        ILogger<IUserSessionManager> logger)
    {
        _authService = authService;
        _userService = userService;
        _userCache = userCache;
        _userSessionContext = context;
        _networkStatus = network;
        _licenseTokenStore = licenseTokenStore;
        _logger = logger;
    }

    /// <summary>
    /// Leaves the current user untouched when nothing is cached, so a null return never logs anyone
    /// out.
    /// </summary>
    public async Task<UserModel?> TryLoadCachedUserAsync()
    {
        var cached = await _userCache.TryLoadAsync();
        if (cached != null)
        {
            _userSessionContext.CurrentUser = cached;
        }

        return cached;
    }

    public async Task<ServiceResult<UserModel>> RefreshUserAsync()
    {
        // Offline, the cached copy is published and returned as a success; only a missing cache
        // makes this path fail.
        if (!_networkStatus.IsOnline)
        {
            var cached = await _userCache.TryLoadAsync();
            if (cached == null)
            {
                return ServiceResult<UserModel>.Error(ErrorCode.NoCachedUserAvailable);
            }

            _userSessionContext.CurrentUser = cached;
            return ServiceResult<UserModel>.Ok(cached);
        }

        var token = await _authService.GetAccessTokenWithMicrosoftSilentAsync();
        // A successful result with a blank token is treated as a failure too; it carries no
        // error of its own, so the default error code is reported.
        if (token.IsFailure || string.IsNullOrWhiteSpace(token.Data))
        {
            return ServiceResult<UserModel>.Error(AuthErrors.Of(token));
        }

        return await RefreshUserAsync(token.Data!);
    }

    public async Task<ServiceResult<UserModel>> RefreshUserAsync(string accessToken)
    {
        // Failures and empty data are passed back unchanged, and the context keeps whatever user
        // it already holds.
        var user = await _userService.GetUserAsync(accessToken);

        if (user.IsSuccess && user.Data != null)
        {
            _userSessionContext.CurrentUser = user.Data;
        }

        return user;
    }

    public async Task<ServiceResult<UserModel>> UpdateProfileAsync(UpdateUserRequest request)
    {
        // Saving needs the network, so offline returns an error before any token is requested.
        if (!_networkStatus.IsOnline)
            return ServiceResult<UserModel>.Error(ErrorCode.OfflineCannotSave);

        var token = await _authService.GetAccessTokenWithMicrosoftSilentAsync();
        if (token.IsFailure || string.IsNullOrWhiteSpace(token.Data))
        {
            return ServiceResult<UserModel>.Error(AuthErrors.Of(token));
        }

        return await UpdateProfileAsync(token.Data!, request);
    }

    public async Task<ServiceResult<UserModel>> UpdateProfileAsync(string accessToken, UpdateUserRequest request)
    {
        // Checked again because this overload can be called directly with a token the caller
        // already holds.
        if (!_networkStatus.IsOnline)
            return ServiceResult<UserModel>.Error(ErrorCode.OfflineCannotSave);

        var updated = await _userService.UpdateUserAsync(accessToken, request);

        if (updated.IsSuccess && updated.Data != null)
        {
            _userSessionContext.CurrentUser = updated.Data;
        }

        return updated;
    }

    public async Task<ServiceResult<Results.EmptyResult>> SignOutAsync()
    {
        var result = await _authService.SignOutAsync();
        // An auth sign-out failure returns early, leaving the cache, license store and context as
        // they were.
        if (result.IsFailure)
        {
            return result;
        }

        // Each local clear is best effort: a failure is logged and the next step still runs, so
        // the context is always cleared once auth sign-out has succeeded.
        try
        {
            await _userCache.ClearAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear local user cache");
        }

        try
        {
            await _licenseTokenStore.ClearAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to clear local license store");
        }

        _userSessionContext.Clear();
        return result;
    }
}
