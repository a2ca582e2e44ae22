/*
 * Gets Microsoft access tokens for the scopes in AuthConfig through one MSAL public client. The
 * client's token cache is kept in a file under the given directory, or in the keychain on macOS,
 * so a sign-in lasts beyond one run. Both token methods first make sure the cache is registered
 * and then try the first cached account silently. The silent-only method stops there, while the
 * other falls back to an interactive account picker. Every failure becomes a ServiceResult error
 * key instead of an exception, and sign-out removes the accounts the client knows about.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using rallezo.Services.Results;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace rallezo.Services.Auth;

public sealed class AuthService(string cacheDirectory, ILogger<IAuthService> logger) : IAuthService
{
    /// <summary>
    /// One client serves the service's whole lifetime, so its in-memory cache and accounts are
    /// shared by all calls; the authority is validated, and interactive sign-in returns to a
    /// localhost redirect.
    /// </summary>
    private readonly IPublicClientApplication _pca = PublicClientApplicationBuilder.Create(AuthConfig.ClientId)
                .WithAuthority(AuthConfig.Authority, true) // AzureAdAndPersonalMicrosoftAccount
                .WithRedirectUri("http://localhost")
                .Build();
    private readonly string _cacheDirectory = cacheDirectory;
    private ILogger<IAuthService> _logger = logger;
    /// <summary>
    /// Set only after the cache helper has been created, verified and registered, so a failed
    /// attempt is tried again on the next token request.
    /// </summary>
    private bool _initialized = false;

    /// <summary>
    /// Does nothing once it has succeeded; otherwise it builds the storage settings, creates the
    /// MSAL cache helper, checks that it can persist, and attaches it to the client's user token
    /// cache, letting any exception escape to the caller.
    /// </summary>
    public async Task InitializeTokenCacheAsync()
    {
        if (_initialized)
        {
            return;
        }

        // The cache file is named authcache and sits in the directory passed to the constructor;
        // on macOS the keychain service and account named here are used instead.
        var storageProperties = new StorageCreationPropertiesBuilder(
            cacheFileName: "authcache",
            cacheDirectory: _cacheDirectory)
            .WithMacKeyChain(
                serviceName: "com.rallezo.tokencache.service",
                accountName: "com.rallezo.tokencache.account")
            .Build();

        var cacheHelper = await MsalCacheHelper.CreateAsync(storageProperties);
        cacheHelper.VerifyPersistence(); // throws if persistence fails

        // Register cache on the app token cache
        cacheHelper.RegisterCache(_pca.UserTokenCache);
        _initialized = true;
    }

    /// <summary>
    /// Never shows UI: with no cached account it returns auth_no_accounts_error, and when MSAL
    /// needs the user to act it returns auth_ui_required_error without logging, so the caller can
    /// choose to call the interactive method next.
    /// </summary>
    public async Task<ServiceResult<string>> GetAccessTokenWithMicrosoftSilentAsync()
    {
        try
        {
            await InitializeTokenCacheAsync();

            // Try silent first
            var accounts = await _pca.GetAccountsAsync().ConfigureAwait(false);
            // Only the first cached account is tried; any other cached accounts are ignored.
            var account = accounts.FirstOrDefault();
            if (account != null)
            {
                var silent = await _pca.AcquireTokenSilent(AuthConfig.Scopes, account)
                    .ExecuteAsync().ConfigureAwait(false);

                return ServiceResult<string>.Ok(silent.AccessToken);
            }

            // No account
            return ServiceResult<string>.Error("auth_no_accounts_error");
        }
        catch (MsalUiRequiredException ex)
        {
            // MsalUiRequiredException derives from MsalServiceException, so C# requires this catch
            // to stay above the MsalServiceException one.
            return ServiceResult<string>.Error("auth_ui_required_error", ex.ErrorCode);
        }
        catch (MsalClientException ex)
        {
            _logger.LogError(ex, "auth_client_error");
            return ServiceResult<string>.Error("auth_client_error", ex.ErrorCode);
        }
        catch (MsalServiceException ex)
        {
            _logger.LogError(ex, "auth_service_error");
            return ServiceResult<string>.Error("auth_service_error", ex.ErrorCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "auth_unexpected_error");
            // Any other failure, including a failed persistence check during cache setup, reports
            // only the exception's type name as the detail.
            return ServiceResult<string>.Error("auth_unexpected_error", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Makes the same silent attempt, but a UI-required failure there falls through to interactive
    /// sign-in; every other exception from either step, or from cache setup, ends in the outer
    /// catches.
    /// </summary>
    public async Task<ServiceResult<string>> GetAccessTokenWithMicrosoftAsync()
    {
        try
        {
            await InitializeTokenCacheAsync();

            // Try silent
            var accounts = await _pca.GetAccountsAsync().ConfigureAwait(false);
            var account = accounts.FirstOrDefault();
            if (account != null)
            {
                try
                {
                    var silent = await _pca.AcquireTokenSilent(AuthConfig.Scopes, account)
                        .ExecuteAsync().ConfigureAwait(false);

                    return ServiceResult<string>.Ok(silent.AccessToken);
                }
                catch (MsalUiRequiredException)
                {
                    // fall through to interactive
                }
            }

            // Reached when there is no cached account or the silent request needs the user;
            // Prompt.SelectAccount shows the account chooser even when an account is already
            // known.
            var interactive = await _pca.AcquireTokenInteractive(AuthConfig.Scopes)
                .WithPrompt(Prompt.SelectAccount)
                .ExecuteAsync().ConfigureAwait(false);

            return ServiceResult<string>.Ok(interactive.AccessToken);
        }
        catch (MsalClientException ex)
        {
            _logger.LogError(ex, "auth_client_error");
            return ServiceResult<string>.Error("auth_client_error", ex.ErrorCode);
        }
        catch (MsalServiceException ex)
        {
            _logger.LogError(ex, "auth_service_error");
            return ServiceResult<string>.Error("auth_service_error", ex.ErrorCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "auth_unexpected_error");
            return ServiceResult<string>.Error("auth_unexpected_error", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Removes the cached accounts one by one; the first failure stops the loop, leaves any later
    /// accounts in place, and is returned as signout_failed.
    /// </summary>
    public async Task<ServiceResult<rallezo.Services.Results.EmptyResult>> SignOutAsync()
    {
        try
        {
            await InitializeTokenCacheAsync();

            // Remove all cached accounts from this PCA
            var accounts = await _pca.GetAccountsAsync().ConfigureAwait(false);
            foreach (var acct in accounts)
            {
                await _pca.RemoveAsync(acct).ConfigureAwait(false);
            }

            return ServiceResult<rallezo.Services.Results.EmptyResult>.Ok(new rallezo.Services.Results.EmptyResult());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "signout_failed");
            return ServiceResult<rallezo.Services.Results.EmptyResult>.Error("signout_failed", ex.GetType().Name);
        }
    }

    private static string BuildLogoutUrl(string authority, string postLogoutRedirectUri)
    {
        var trimmed = authority.TrimEnd('/');
        return trimmed + "/oauth2/v2.0/logout"
            + "?post_logout_redirect_uri=" + Uri.EscapeDataString(postLogoutRedirectUri);
    }
}
