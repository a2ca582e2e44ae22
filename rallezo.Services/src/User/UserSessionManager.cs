/*
 * Keeps the signed-in user's profile in the shared session context, taking it from the local cache
 * or from the user service. Online refresh and profile saves first get an access token silently
 * from the auth service, then call the overload that takes a token; each path writes the context
 * only when it actually has a user. Offline, refresh falls back to the cache while saves are
 * refused. Sign-out ends the auth session first, then clears the user cache, the license token
 * store and the context.
 */
using Microsoft.Extensions.Logging;
using rallezo.Services.Auth;
using rallezo.Services.License;
using rallezo.Services.Network;
using rallezo.Services.Results;
using rallezo.Services.User.Models;

namespace rallezo.Services.User
{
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
        /// Needs neither network nor token; on a cache miss it returns null and leaves the
        /// context's current user as it was.
        /// </summary>
        public async Task<UserModel?> TryLoadCachedUserAsync()
        {
            var cached = await _userCache.TryLoadAsync(default);
            if (cached is not null)
            {
                _userSessionContext.CurrentUser = cached;
            }
            return cached;
        }

        public async Task<ServiceResult<UserModel>> RefreshUserAsync()
        {
            // Offline refresh never reaches the server: it succeeds with the cached user, or fails
            // with "NoCachedUserAvailable" when nothing is cached.
            if (!_networkStatus.IsOnline)
            {
                var cached = await _userCache.TryLoadAsync(default);
                if (cached is null)
                {
                    return ServiceResult<UserModel>.Error("NoCachedUserAvailable");
                }
                _userSessionContext.CurrentUser = cached;
                return ServiceResult<UserModel>.Ok(cached);
            }

            var token = await _authService.GetAccessTokenWithMicrosoftSilentAsync();
            // A blank token counts as a failed token request, so the token overload is never
            // called with an empty string.
            if (token.IsFailure || string.IsNullOrWhiteSpace(token.Data))
            {
                return ServiceResult<UserModel>.Error(AuthErrors.Of(token));
            }
            return await RefreshUserAsync(token.Data);
        }

        /// <summary>
        /// The context changes only when the service reports success with data; on failure the
        /// previous user stays and the service result is passed back unchanged.
        /// </summary>
        public async Task<ServiceResult<UserModel>> RefreshUserAsync(string accessToken)
        {
            var user = await _userService.GetUserAsync(accessToken);
            if (user.IsSuccess && user.Data is not null)
            {
                _userSessionContext.CurrentUser = user.Data;
            }
            return user;
        }

        public async Task<ServiceResult<UserModel>> UpdateProfileAsync(UpdateUserRequest request)
        {
            if (!_networkStatus.IsOnline)
            {
                return ServiceResult<UserModel>.Error("OfflineCannotSave");
            }

            var token = await _authService.GetAccessTokenWithMicrosoftSilentAsync();
            if (token.IsFailure || string.IsNullOrWhiteSpace(token.Data))
            {
                return ServiceResult<UserModel>.Error(AuthErrors.Of(token));
            }
            return await UpdateProfileAsync(token.Data, request);
        }

        /// <summary>
        /// Repeats the online check so callers that already hold a token are also refused while
        /// offline.
        /// </summary>
        public async Task<ServiceResult<UserModel>> UpdateProfileAsync(string accessToken, UpdateUserRequest request)
        {
            if (!_networkStatus.IsOnline)
            {
                return ServiceResult<UserModel>.Error("OfflineCannotSave");
            }

            var updated = await _userService.UpdateUserAsync(accessToken, request);
            if (updated.IsSuccess && updated.Data is not null)
            {
                _userSessionContext.CurrentUser = updated.Data;
            }
            return updated;
        }

        public async Task<ServiceResult<EmptyResult>> SignOutAsync()
        {
            // If the auth sign-out fails, nothing local is cleared and the context keeps its user.
            var result = await _authService.SignOutAsync();
            if (result.IsFailure)
            {
                return result;
            }

            // Each cleanup step has its own try, so a failing cache clear still lets the license
            // store and context be cleared; such failures are only logged and the successful auth
            // result is still returned.
            try
            {
                await _userCache.ClearAsync(default);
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

            // Cleared last, so the context empties only after both local stores have been tried.
            _userSessionContext.Clear();
            return result;
        }
    }
}

namespace rallezo.Services.User.Models
{
    public sealed record UpdateUserRequest(
        string FirstName,
        string LastName,
        string? Phone,
        string Email,
        string? PreferredName,
        string? Company
        );
}

namespace rallezo.Services.User.Models
{
    // Logged in user
    public sealed record UserModel(
        Guid Id,
        string? FirstName,
        string? LastName,
        string? Phone,
        string? Email,
        string? PreferredName,
        string? Company,
        bool ProfileSubmittedByUser
        );
}
