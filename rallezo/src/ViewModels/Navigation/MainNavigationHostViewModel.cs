/*
 * Decides which screen the app shows after startup, sign-in, a licence retry or a profile save,
 * and switches the host's content to it. Initialize first builds an offline route from the cached
 * user and stored licence token. When the network is up, it also builds an online route from a
 * silently acquired access token and chooses between the two. Interactive logins, licence retries
 * and profile saves run the same online evaluation and then ShowRouteAsync, which navigates and
 * decides whether to show an error dialog. Purchasing and profile pages are created per visit and
 * held, with their command subscriptions, in a single slot. That slot is released when the page is
 * replaced, when content moves off it, or on dispose.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.License;
using rallezo.Services.License.Models;
using rallezo.Services.Network;
using rallezo.Services.Results;
using rallezo.Services.User;
using rallezo.Services.User.Models;
using rallezo.ViewModels.Account;
using rallezo.ViewModels.Home;
using ReactiveUI;

namespace rallezo.ViewModels.Navigation;

public class MainNavigationHostViewModel : NavigationHostViewModelBase, IDisposable
{
    private readonly MainNavigationViewModel _mainNavigationViewModel;
    private readonly HomeViewModel _homeViewModel;
    private readonly StartupLoadingViewModel _startupLoadingViewModel;
    private readonly ILicenseService _licenseService;
    private readonly IAuthService _authService;
    private readonly ILicenseTokenStore _licenseTokenStore;
    private readonly ILicenseJwtValidationService _licenseJwtValidationService;
    private readonly ICurrentLicense _currentLicense;
    private readonly IServiceProvider _serviceProvider;
    private readonly INetworkStatus _networkStatus;
    private readonly IUserSessionManager _userSessionManager;
    private readonly TranslationSource _translationSource;

    /// <summary>
    /// The one per-visit page (purchasing or wrapped profile) this host disposes; null while
    /// content is a shared view model or the licence retry page.
    /// </summary>
    private IDisposable? _routePage;
    /// <summary>
    /// Subscription to that page's command, disposed before the page so its handler cannot run
    /// against a disposed page.
    /// </summary>
    private IDisposable? _routePageSubscription;
    private readonly IDisposable _routePageLeft;
    private readonly IDisposable _loginSubscription;

    public MainNavigationViewModel MainNavigationViewModel => _mainNavigationViewModel;
    public HomeViewModel HomeViewModel => _homeViewModel;

    public MainNavigationHostViewModel(
        TranslationSource translationSource,
        ILicenseService licenseService,
        IUserService userService, IAuthService authService,
        IUserSessionContext userSessionContext, IUserCache userCache,
        ILicenseTokenStore licenseTokenStore, ILicenseJwtValidationService licenseJwtValidationService,
        ICurrentLicense currentLicense,
        MainNavigationViewModel mainNavigationViewModel, HomeViewModel homeViewModel,
        StartupLoadingViewModel startupLoadingViewModel,
        IServiceProvider serviceProvider,
        INetworkStatus networkStatus,
        IUserSessionManager userSessionManager) : base(startupLoadingViewModel)
    {
        _translationSource = translationSource;
        _licenseService = licenseService;
        _authService = authService;
        _licenseTokenStore = licenseTokenStore;
        _licenseJwtValidationService = licenseJwtValidationService;
        _currentLicense = currentLicense;
        _mainNavigationViewModel = mainNavigationViewModel;
        _homeViewModel = homeViewModel;
        _startupLoadingViewModel = startupLoadingViewModel;

        // Every login command result runs OnLoginResultAsync; because SelectMany merges, a second
        // result starts its own evaluation without waiting for the first to finish.
        _loginSubscription = _homeViewModel.LoginWithMicrosoftCommand
            .SelectMany(result => Observable.FromAsync(ct => OnLoginResultAsync(result)))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe();

        _serviceProvider = serviceProvider;
        _networkStatus = networkStatus;
        _userSessionManager = userSessionManager;

        // Release the previous route page once the user navigates away from it.
        _routePageLeft = this.WhenAnyValue(x => x.ContentViewModel)
            .Where(content => content is not StartupLoadingViewModel && content != _routePage)
            .Subscribe(_ => ReleaseRoutePage());

        // Whenever Home is shown, release the main navigation's kept pages.
        this.WhenAnyValue(x => x.ContentViewModel)
            .Where(content => content is HomeViewModel)
            .Subscribe(_ => _mainNavigationViewModel.ReleaseKeptPages());
    }

    /// <summary>
    /// Fields are assigned before ContentViewModel changes, so the content watcher sees content
    /// equal to _routePage and does not release the page it just received.
    /// </summary>
    private void ShowRoutePage<TPage>(TPage page, IDisposable subscription)
        where TPage : INavigationViewModelBase, IDisposable
    {
        ReleaseRoutePage();
        _routePage = page;
        _routePageSubscription = subscription;
        ContentViewModel = page;
    }

    /// <summary>
    /// Calling this repeatedly is harmless: later calls find both fields null and do nothing.
    /// </summary>
    private void ReleaseRoutePage()
    {
        _routePageSubscription?.Dispose();
        _routePageSubscription = null;
        _routePage?.Dispose();
        _routePage = null;
    }

    /// <summary>
    /// Login handling stops first so no new route evaluation begins, then the content watcher, and
    /// only then is the current route page released.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _loginSubscription.Dispose();
            _routePageLeft.Dispose();
            ReleaseRoutePage();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// A failed or blank login result shows its first error and leaves the current content in
    /// place; the finally block clears the home page's loading flag on every path, including
    /// exceptions.
    /// </summary>
    private async Task OnLoginResultAsync(ServiceResult<string> loginResult)
    {
        try
        {
            if (loginResult.IsFailure || string.IsNullOrWhiteSpace(loginResult.Data))
            {
                await Notifier.NotifyGenericErrors(_translationSource, AuthErrors.Of(loginResult).First());
                return;
            }

            _startupLoadingViewModel.Message = _translationSource["SigningIn"];
            ContentViewModel = _startupLoadingViewModel;
            // Yielding gives the dispatcher a chance to render the signing-in page before the
            // online evaluation starts.
            await Task.Yield();

            // The null-forgiving operator is backed by the whitespace check above.
            var accessToken = loginResult.Data!;
            var ctx = await EvaluateOnlineRouteFromAccessTokenAsync(accessToken);
            await ShowRouteAsync(ctx, RouteInvocation.UserInitiatedLogin);
        }
        catch (Exception ex)
        {
            // Return to Home when the evaluation or navigation threw.
            ContentViewModel = _homeViewModel;
            await Notifier.NotifyGenericErrors(_translationSource, new ErrorResult("ErrorOccurredWithMessage", ex.Message));
        }
        finally
        {
            _homeViewModel.IsLoading = false;
        }
    }

    /// <summary>
    /// The offline route is always computed first, even when online, because it is the fallback
    /// and, on success, publishes the cached licence as current.
    /// </summary>
    public async Task Initialize()
    {
        _startupLoadingViewModel.Message = _translationSource["SigningIn"];
        await Task.Yield();

        var offlineRoute = await EvaluateOfflineRouteAsync();

        // With no network the online route is never attempted, and the offline result is used as
        // is.
        if (!_networkStatus.IsOnline)
        {
            _startupLoadingViewModel.Message = _translationSource["UsingOfflineLicense"];
            await Task.Yield();
            await ShowRouteAsync(offlineRoute, RouteInvocation.AppStartup);
            return;
        }

        var onlineRoute = await EvaluateOnlineRouteSilentAsync();

        // A server-side rejection of the licence or device always wins over
        // the cached offline licence. Otherwise prefer the online route only
        // when it ranks higher than the offline one; else fall back to the
        // offline route.
        if (onlineRoute.Reason is RouteReason.LicenseInvalid or RouteReason.DeviceNotActivated
            || RoutePriority(onlineRoute.Route) > RoutePriority(offlineRoute.Route))
        {
            // For example, offline Main (4) against online Purchasing from a fetch failure (2)
            // keeps the offline route, while online Purchasing with LicenseInvalid replaces it.
            // Equal ranks also keep the offline route.
            await ShowRouteAsync(onlineRoute, RouteInvocation.AppStartup);
        }
        else
        {
            _startupLoadingViewModel.Message = _translationSource["UsingOfflineLicense"];
            await Task.Yield();
            await ShowRouteAsync(offlineRoute, RouteInvocation.AppStartup);
        }
    }

    /// <summary>
    /// Each missing stage returns Home with its own reason and error key. These errors never appear
    /// as dialogs, because ShouldDisplayError drops them for AppStartup, the only invocation that
    /// uses this route.
    /// </summary>
    private async Task<StartupRouteContext> EvaluateOfflineRouteAsync()
    {
        _startupLoadingViewModel.Message = _translationSource["FetchingCachedUserInfo"];
        await Task.Yield();
        var cachedUser = await _userSessionManager.TryLoadCachedUserAsync();
        if (cachedUser is null)
        {
            return new StartupRouteContext(
                StartupRoute.Home, null, null,
                RouteReason.NoCachedUser,
                new ErrorResult("NoCachedUserAvailable"));
        }

        _startupLoadingViewModel.Message = _translationSource["FetchingOfflineLicense"];
        await Task.Yield();
        var stored = await _licenseTokenStore.TryLoadAsync();
        if (stored is null)
        {
            return new StartupRouteContext(
                StartupRoute.Home, null, cachedUser,
                RouteReason.NoOfflineLicense,
                new ErrorResult("NoOfflineLicenseAvailable"));
        }

        _startupLoadingViewModel.Message = _translationSource["ValidatingOfflineLicense"];
        await Task.Yield();
        // TryLoadAsync yields a nullable tuple; .Value is only reached after the null check above.
        var (jwt, expiresUtc) = stored.Value;

        if (!await _licenseJwtValidationService.ValidateOfflineAsync(jwt))
        {
            // Preserve cached licence + user data; an invalid offline licence
            // only routes to Home without clearing anything.
            return new StartupRouteContext(
                StartupRoute.Home, null, cachedUser,
                RouteReason.OfflineLicenseInvalid,
                new ErrorResult("OfflineLicenseInvalid"));
        }

        // Only a token that passed offline validation becomes the current licence; there is no
        // access token here, so the context carries null for it.
        _currentLicense.Set(jwt, expiresUtc, isOffline: true);
        return new StartupRouteContext(StartupRoute.Main, null, cachedUser);
    }

    /// <summary>
    /// A silent failure yields Home with SilentAuthFailed, which ranks 0 and so can never outrank
    /// the offline route at startup.
    /// </summary>
    private async Task<StartupRouteContext> EvaluateOnlineRouteSilentAsync()
    {
        var silentToken = await _authService.GetAccessTokenWithMicrosoftSilentAsync();
        if (silentToken.IsFailure || string.IsNullOrWhiteSpace(silentToken.Data))
        {
            return new StartupRouteContext(
                StartupRoute.Home, null, null,
                RouteReason.SilentAuthFailed,
                AuthErrors.Of(silentToken).First());
        }

        return await EvaluateOnlineRouteFromAccessTokenAsync(silentToken.Data!);
    }

    /// <summary>
    /// Shared by login, startup, licence retry and profile save. Once the user has been fetched,
    /// every context returned carries the access token, so later pages can re-run this evaluation
    /// without signing in again.
    /// </summary>
    private async Task<StartupRouteContext> EvaluateOnlineRouteFromAccessTokenAsync(string accessToken)
    {
        _startupLoadingViewModel.Message = _translationSource["FetchingUserInfo"];
        await Task.Yield();
        var userResult = await _userSessionManager.RefreshUserAsync(accessToken);
        if (userResult.IsFailure || userResult.Data is null)
        {
            return new StartupRouteContext(
                StartupRoute.Home, accessToken, null,
                RouteReason.FetchingUserInfoFailed,
                AuthErrors.Of(userResult).First());
        }

        var user = userResult.Data!;

        // The profile gate comes before any licence call, so an incomplete profile never reaches
        // licence checking.
        if (!user.ProfileSubmittedByUser)
        {
            return new StartupRouteContext(
                StartupRoute.UserDetails, accessToken, user,
                RouteReason.ProfileIncomplete,
                new ErrorResult("ProfileIncomplete"));
        }

        _startupLoadingViewModel.Message = _translationSource["CheckingLicense"];
        await Task.Yield();
        // The licence is requested with the access token and the freshly fetched user's id.
        var licenseResult = await _licenseService.GetLicenseAsync(accessToken, user.Id);
        if (!licenseResult.IsSuccess)
        {
            var licenseError = AuthErrors.Of(licenseResult).First();
            // Device management checks are intentionally non soft-fallback:
            // if the server says the device was revoked (out of licence-pool
            // slots), offline cache is no help - these gates need the server.
            if (licenseError.ErrorKey is "DevicePermissionRevoked" or "DeviceLimitReached")
                return new StartupRouteContext(
                    StartupRoute.Purchasing, accessToken, user,
                    RouteReason.DeviceNotActivated, licenseError);
            // Any other licence failure also routes to Purchasing, ranked 2. A valid offline Main
            // therefore wins at startup, and the error dialog appears only for
            // PostPurchaseActivation.
            return new StartupRouteContext(
                StartupRoute.Purchasing, accessToken, user,
                RouteReason.LicenseFetchFailed, licenseError);
        }

        // Data is taken as non-null because the call reported success.
        var jwt = licenseResult.Data!.Token;

        _startupLoadingViewModel.Message = _translationSource["ValidatingLicense"];
        await Task.Yield();
        // Only an explicit rejection (Invalid) clears the cached licence and
        // routes to Purchasing.
        var check = await _licenseJwtValidationService.ValidateOnlineAsync(jwt);

        // An Invalid verdict routes to Purchasing even if clearing the stored token throws, since
        // that failure is swallowed.
        if (check == OnlineLicenseCheck.Invalid)
        {
            try { await _licenseTokenStore.ClearAsync(); }
            catch
            {
                // Best-effort cache eviction.
            }

            return new StartupRouteContext(
                StartupRoute.Purchasing, accessToken, user,
                RouteReason.LicenseInvalid,
                new ErrorResult("LicenseInvalid"));
        }

        // An undetermined check on an offline-derived licence is never
        // soft-approved; the user is sent to the retry page instead.
        if (check == OnlineLicenseCheck.Undetermined && licenseResult.Data!.IsOffline)
        {
            return new StartupRouteContext(
                StartupRoute.LicenseCheckFailed, accessToken, user,
                RouteReason.LicenseCheckFailed,
                new ErrorResult("LicenseCheckFailed"));
        }

        // Reached for a valid check, or for an undetermined check on a licence not flagged
        // offline; in both cases the server's token, expiry and offline flag become current.
        _currentLicense.Set(jwt, licenseResult.Data!.ExpiresUtc, licenseResult.Data!.IsOffline);

        return new StartupRouteContext(StartupRoute.Main, accessToken, user);
    }

    /// <summary>
    /// Single place that turns a StartupRouteContext into a navigation +
    /// (optional) error dialog.
    /// </summary>
    private async Task ShowRouteAsync(StartupRouteContext ctx, RouteInvocation routeInvocation)
    {
        // Navigation always finishes before the error decision below, so any dialog appears over
        // the destination page.
        switch (ctx.Route)
        {
            case StartupRoute.Home:
                ContentViewModel = _homeViewModel;
                break;

            case StartupRoute.Purchasing:
                // A new purchasing page is built through dependency injection on each visit. If
                // its initialisation throws, the page is disposed and the exception propagates
                // before it is ever registered as the route page.
                var purchasing = ActivatorUtilities.CreateInstance<PurchasingViewModel>(_serviceProvider);
                try
                {
                    await purchasing.InitialiseAsync();
                }
                catch
                {
                    purchasing.Dispose();
                    throw;
                }
                // On activation the loading page is shown, main navigation is initialised, and
                // then main is shown. That last switch triggers the content watcher, which
                // disposes this purchasing page and its subscription.
                var purchasingSub = purchasing.ActivateCommand.Subscribe(async _ =>
                {
                    _startupLoadingViewModel.Message = _translationSource["Loading"];
                    ContentViewModel = _startupLoadingViewModel;
                    await Task.Yield();
                    await _mainNavigationViewModel.Initialize();
                    ContentViewModel = _mainNavigationViewModel;
                });
                ShowRoutePage(purchasing, purchasingSub);
                break;

            case StartupRoute.Main:
                _startupLoadingViewModel.Message = _translationSource["Loading"];
                ContentViewModel = _startupLoadingViewModel;
                // Main navigation initialises while the loading page is visible; switching to main
                // then releases any held route page through the content watcher.
                await _mainNavigationViewModel.Initialize();
                ContentViewModel = _mainNavigationViewModel;
                break;

            case StartupRoute.LicenseCheckFailed:
                // Declared before assignment so the retry callback can capture the variable and
                // return to this same page if the retry throws.
                LicenseCheckFailedViewModel? failedVm = null;
                failedVm = new LicenseCheckFailedViewModel(async () =>
                {
                    _startupLoadingViewModel.Message = _translationSource["CheckingLicense"];
                    ContentViewModel = _startupLoadingViewModel;

                    try
                    {
                        // A LicenseCheckFailed context always carries the access token, because it
                        // is only built after the user fetch succeeded. A repeated failure builds
                        // a fresh retry page.
                        var retryCtx = await EvaluateOnlineRouteFromAccessTokenAsync(ctx.AccessToken!);
                        await ShowRouteAsync(retryCtx, RouteInvocation.UserRetriedLicenseCheck);
                    }
                    catch (Exception ex)
                    {
                        // Return to this page when the retry itself threw.
                        ContentViewModel = failedVm;
                        await Notifier.NotifyGenericErrors(_translationSource, new ErrorResult("ErrorOccurredWithMessage", ex.Message));
                    }
                });

                ContentViewModel = failedVm;
                break;

            case StartupRoute.UserDetails:
                // Without a user or access token the form cannot be prefilled or saved, so the
                // route falls back to Home.
                if (ctx.User is null)
                {
                    ContentViewModel = _homeViewModel;
                    break;
                }

                if (string.IsNullOrWhiteSpace(ctx.AccessToken))
                {
                    ContentViewModel = _homeViewModel;
                    break;
                }

                var vm = ActivatorUtilities.CreateInstance<UserProfileViewModel>(_serviceProvider, true);
                vm.PrefillFrom(ctx.User);

                var wrappedViewModel = new SingleTabNavigationViewModel<UserProfileViewModel>(vm);

                // Save shows loading (the held page survives, as the watcher skips the loading
                // page) and sends the update. On success it re-evaluates with
                // UserSubmittedDetails: an incomplete profile then shows its error, and a new
                // profile page replaces and disposes this one.
                var profileSub = vm.SaveCommand.Subscribe(async _ =>
                {
                    _startupLoadingViewModel.Message = _translationSource["SavingUserInfo"];
                    ContentViewModel = _startupLoadingViewModel;

                    var updateResult = await _userSessionManager.UpdateProfileAsync(
                        ctx.AccessToken!,
                        new UpdateUserRequest(vm.FirstName, vm.LastName, vm.Phone, vm.Email, vm.PreferredName, vm.Company));

                    if (updateResult.IsFailure)
                    {
                        // A superseded page already replaced its content while
                        // awaiting; do not reclaim it from the new owner.
                        if (ReferenceEquals(_routePage, wrappedViewModel))
                            ContentViewModel = wrappedViewModel;

                        await Notifier.NotifyGenericErrors(
                            _translationSource,
                            AuthErrors.Of(updateResult).First());
                        return;
                    }

                    // The same access token from the original context is reused for the
                    // re-evaluation, so no new sign-in is needed.
                    try
                    {
                        var nextContext = await EvaluateOnlineRouteFromAccessTokenAsync(ctx.AccessToken!);
                        await ShowRouteAsync(nextContext, RouteInvocation.UserSubmittedDetails);
                    }
                    catch (Exception ex)
                    {
                        // Return to this page when the re-evaluation threw, unless it was superseded.
                        if (ReferenceEquals(_routePage, wrappedViewModel))
                            ContentViewModel = wrappedViewModel;

                        await Notifier.NotifyGenericErrors(_translationSource, new ErrorResult("ErrorOccurredWithMessage", ex.Message));
                    }
                });

                ShowRoutePage(wrappedViewModel, profileSub);
                break;

            default:
                ContentViewModel = _homeViewModel;
                break;
        }

        // Decide on error popup based on (Reason, RouteInvocation).
        if (ShouldDisplayError(ctx, routeInvocation))
        {
            // Error is non-null here because ShouldDisplayError returns false whenever it is null.
            await Notifier.NotifyGenericErrors(_translationSource, ctx.Error!);
        }
    }

    /// <summary>
    /// Policy gate: which (Reason, RouteInvocation) combinations justify
    /// surfacing an error popup. Pure function so it's trivially
    /// unit-testable.
    /// </summary>
    private static bool ShouldDisplayError(StartupRouteContext ctx, RouteInvocation invocation)
    {
        // Reasons that never display, regardless of context:
        if (ctx.Error is null) return false;

        // Contexts for Main carry no error, so they never reach this point and never show a
        // dialog.
        if (ctx.Reason == RouteReason.LicenseCheckFailed)
        {
            // License check failure already exposes a manual retry control;
            // a modal error dialog would be redundant.
            return false;
        }

        // Context-specific reasons:
        if (ctx.Reason == RouteReason.FetchingUserInfoFailed)
            return invocation == RouteInvocation.UserInitiatedLogin;

        // The form itself explains an incomplete profile on first arrival; the error appears only
        // when a save still leaves it incomplete.
        if (ctx.Reason == RouteReason.ProfileIncomplete)
            return invocation == RouteInvocation.UserSubmittedDetails;

        // Login or startup licence-fetch failures therefore land on Purchasing without a dialog.
        if (ctx.Reason == RouteReason.LicenseFetchFailed)
            return invocation == RouteInvocation.PostPurchaseActivation;

        // Device revocation or a full device limit is reported on every invocation, including app
        // startup.
        if (ctx.Reason == RouteReason.DeviceNotActivated)
            return true;

        // All remaining reasons are shown for every invocation except app startup.
        return invocation switch
        {
            RouteInvocation.AppStartup => false,
            RouteInvocation.UserInitiatedLogin => true,
            RouteInvocation.UserSubmittedDetails => true,
            RouteInvocation.PostPurchaseActivation => true,
            RouteInvocation.UserRetriedLicenseCheck => true,
            _ => true,
        };
    }

    /// <summary>
    /// Order StartupRoute values by how "logged in" the user appears
    /// from the local state. Higher numbers preferred when the offline
    /// path and the online path disagree.
    /// </summary>
    private static int RoutePriority(StartupRoute route) => route switch
    {
        StartupRoute.Main => 4,
        StartupRoute.LicenseCheckFailed => 3,
        StartupRoute.Purchasing => 2,
        StartupRoute.UserDetails => 1,
        StartupRoute.Home => 0,
        _ => 0,
    };
}
