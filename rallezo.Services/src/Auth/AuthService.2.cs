/*
 * Gets Microsoft access tokens through one MSAL public client and signs out by removing every
 * cached account. Tokens come either silently from a cache persisted on disk or through an
 * interactive browser sign-in. Both token methods first attach the disk cache, then take the first
 * cached account. They turn MSAL exceptions into error results instead of throwing. A flag makes
 * the cache registration happen once per instance, and a shared helper checks and logs the
 * returned token.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using rallezo.Services.Results;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Threading.Tasks;

namespace rallezo.Services.Auth
{
    public sealed class AuthService : IAuthService
    {
        /// <summary>
        /// Built once in the constructor and shared by every call; its user token cache is the one
        /// that gets attached to disk.
        /// </summary>
        private readonly IPublicClientApplication _pca;
        private readonly string _cacheDirectory;
        private ILogger<IAuthService> _logger;
        /// <summary>
        /// Set only after registration succeeds, so a failure while creating or verifying the store
        /// leaves it false and the next token call tries again.
        /// </summary>
        private bool _initialized = false;

        /// <summary>
        /// Only builds the client; until InitializeTokenCacheAsync runs, tokens live in the
        /// client's in-memory cache.
        /// </summary>
        public AuthService(string cacheDirectory, ILogger<IAuthService> logger)
        {
            // Need to set the redirect URI to localhost when using desktop
            _pca = PublicClientApplicationBuilder.Create("00000000-0000-0000-0000-000000000000")
                .WithAuthority("https://login.microsoftonline.com/common", true)
                .WithRedirectUri("http://localhost")
                .Build();

            _cacheDirectory = cacheDirectory;
            _logger = logger;
        }

        public async Task InitializeTokenCacheAsync()
        {
            // The early return lets both token methods call this on every request without
            // registering the cache twice.
            if (_initialized)
                return;

            // On macOS the store goes into the keychain under the given service and account names
            // instead of a file in the cache directory.
            var storageProperties = new StorageCreationPropertiesBuilder("authcache", _cacheDirectory)
                .WithMacKeyChain("com.rallezo.tokencache.service", "com.rallezo.tokencache.account")
                .Build();

            var cacheHelper = await MsalCacheHelper.CreateAsync(storageProperties);
            // Throws if the store cannot be written and read back; inside the token methods that
            // exception ends up as an error result.
            cacheHelper.VerifyPersistence();

            cacheHelper.RegisterCache(_pca.UserTokenCache);

            _initialized = true;
        }

        public async Task<ServiceResult<string>> GetAccessTokenWithMicrosoftSilentAsync()
        {
            try
            {
                await InitializeTokenCacheAsync();

                var accounts = await _pca.GetAccountsAsync().ConfigureAwait(false);
                // Null when nothing is cached; AcquireTokenSilent then throws
                // MsalUiRequiredException, which is returned as LoginRequired.
                var account = accounts.FirstOrDefault();

                var result = await _pca.AcquireTokenSilent(AuthScopes.DefaultScopes, account).ExecuteAsync().ConfigureAwait(false);
                return Token(result?.AccessToken);
            }
            catch (MsalUiRequiredException ex)
            {
                // This catch sits before MsalServiceException because the exception derives from
                // it; it is the normal signal that interactive sign-in is needed, so it is not
                // logged.
                return ServiceResult<string>.Error(AuthErrors.LoginRequired);
            }
            catch (MsalClientException ex)
            {
                _logger.LogError(ex, "Error with authentication {exceptionType}", ex.GetType().Name);
                // Client-side MSAL failures are logged with their type name and returned through
                // AuthErrors.NetworkUnavailable, given Unexpected.
                return AuthErrors.NetworkUnavailable(AuthErrors.Unexpected);
            }
            catch (MsalServiceException ex)
            {
                _logger.LogError(ex, "Error with authentication {exceptionType}", ex.GetType().Name);
                return AuthErrors.ServiceBusy(AuthErrors.Unexpected);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error with authentication {exceptionType}", ex.GetType().Name);
                return ServiceResult<string>.Error(AuthErrors.Unexpected);
            }
        }

        public async Task<ServiceResult<string>> GetAccessTokenWithMicrosoftAsync()
        {
            try
            {
                await InitializeTokenCacheAsync();

                var accounts = await _pca.GetAccountsAsync().ConfigureAwait(false);
                var account = accounts.FirstOrDefault();

                var result = await _pca
                    .AcquireTokenInteractive(AuthScopes.DefaultScopes)
                    .WithAccount(account)
                    .ExecuteAsync()
                    .ConfigureAwait(false);

                return Token(result?.AccessToken);
            }
            catch (MsalClientException ex) when (ex.ErrorCode == "browser_error")
            {
                // The when filter sends only the browser_error code here, reported as a cancelled
                // sign-in; other client errors fall through to the next catch.
                return ServiceResult<string>.Error(AuthErrors.LoginCancelled);
            }
            catch (MsalClientException ex)
            {
                _logger.LogError(ex, "Error with microsoft signin {exceptionType}", ex.GetType().Name);
                return AuthErrors.NetworkUnavailable(AuthErrors.Unexpected);
            }
            catch (MsalServiceException ex)
            {
                _logger.LogError(ex, "Error with microsoft signin {exceptionType}", ex.GetType().Name);
                return AuthErrors.ServiceBusy(AuthErrors.Unexpected);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error with microsoft signin {exceptionType}", ex.GetType().Name);
                return ServiceResult<string>.Error(AuthErrors.Unexpected);
            }
        }

        public async Task<ServiceResult<EmptyResult>> SignOutAsync()
        {
            try
            {
                await InitializeTokenCacheAsync();

                var accounts = await _pca.GetAccountsAsync().ConfigureAwait(false);

                // Removes all accounts, not only the first one the token methods use.
                foreach (var acct in accounts)
                    await _pca.RemoveAsync(acct).ConfigureAwait(false);

                return ServiceResult<EmptyResult>.Ok(new EmptyResult());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "signout_failed");
                // The error result carries the code and the exception's type name, never the
                // exception itself.
                return ServiceResult<EmptyResult>.Error("signout_failed", ex.GetType().Name);
            }
        }

        private ServiceResult<string> Token(string accessToken)
        {
            // Both token methods end here: AuthErrors.Token decides whether the value is usable,
            // and a failure is logged with a fixed message that leaves out the token.
            var result = AuthErrors.Token(accessToken);
            if (result.IsFailure)
            {
                _logger.LogError("auth_unexpected_error: blank access token");
            }
            return result;
        }

        private ServiceResult<string> ProxyFailure(Exception ex)
        {
            _logger.LogError(ex, "auth_proxy_error");
            return ServiceResult<string>.Error("ProxySignInBlocked");
        }

        private static string BuildLogoutUrl(string authority, string postLogoutRedirectUri)
        {
            return $"{authority.TrimEnd('/')}/oauth2/v2.0/logout" +
                        $"?post_logout_redirect_uri={Uri.EscapeDataString(postLogoutRedirectUri)}";
        }
    }
}
