/*
 * Decides which screen fills the content area at startup and after a Microsoft login by evaluating
 * a route (Home, UserDetails, Purchasing or Main). Initialize evaluates a
 * cached-user/offline-license route and, when online, a silent-token online route, then keeps the
 * one ranked higher by RoutePriority. Login results from HomeViewModel go straight through the
 * online evaluation. Each evaluation returns a StartupRouteContext carrying route, access token,
 * user, reason and error. ShowRouteAsync swaps the content view, and ShouldDisplayError decides
 * from reason and invocation whether to notify. Before each step the loading view's Message is set
 * and Task.Yield returns control before the work continues.
 */
using DynamicData;
using DynamicData.Binding;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.License;
using rallezo.Services.Network;
using rallezo.Services.Results;
using rallezo.Services.User;
using rallezo.Services.User.Models;
using rallezo.ViewModels.Account;
using rallezo.ViewModels.Home;
using ReactiveUI;
using ReactiveUI.Validation.Extensions;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Navigation
{
    public class MainNavigationHostViewModel : NavigationHostViewModelBase, IDisposable
    {
        private readonly MainNavigationViewModel _mainNavigationViewModel;
        private readonly HomeViewModel _homeViewModel;
        private readonly PurchasingViewModel _purchasingViewModel;
        private readonly StartupLoadingViewModel _startupLoadingViewModel;
        private readonly ILicenseService _licenseService;
        private readonly IAuthService _authService;
        private readonly ILicenseTokenStore _licenseTokenStore;
        private readonly ILicenseJwtValidationService _licenseJwtValidationService;
        private readonly IServiceProvider _serviceProvider;
        private readonly INetworkStatus _networkStatus;
        private readonly IUserSessionManager _userSessionManager;
        private readonly TranslationSource _translationSource;

        public MainNavigationViewModel MainNavigationViewModel => _mainNavigationViewModel;
        public HomeViewModel HomeViewModel => _homeViewModel;

        public MainNavigationHostViewModel(
            TranslationSource translationSource,
            ILicenseService licenseService,
            IUserService userService,
            IAuthService authService,
            IUserSessionContext userSessionContext,
            IUserCache userCache,
            ILicenseTokenStore licenseTokenStore,
            ILicenseJwtValidationService licenseJwtValidationService,
            MainNavigationViewModel mainNavigationViewModel,
            HomeViewModel homeViewModel,
            StartupLoadingViewModel startupLoadingViewModel,
            PurchasingViewModel purchasingViewModel,
            IServiceProvider serviceProvider,
            INetworkStatus networkStatus,
            IUserSessionManager userSessionManager)
            : base(startupLoadingViewModel)
        {
            _translationSource = translationSource;
            _licenseService = licenseService;
            _authService = authService;
            _licenseTokenStore = licenseTokenStore;
            _licenseJwtValidationService = licenseJwtValidationService;
            _mainNavigationViewModel = mainNavigationViewModel;
            _homeViewModel = homeViewModel;
            _startupLoadingViewModel = startupLoadingViewModel;
            _purchasingViewModel = purchasingViewModel;

            // Every result the login command produces is passed to OnLoginResultAsync; this
            // subscription is made once and lasts as long as this object.
            _homeViewModel.LoginWithMicrosoftCommand
                .SelectMany(result => Observable.FromAsync(_ => OnLoginResultAsync(result)))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe();

            _serviceProvider = serviceProvider;
            _networkStatus = networkStatus;
            _userSessionManager = userSessionManager;
        }

        // ── Route evaluation ────────────────────────────────────────────

        /// <summary>
        /// Called after a Microsoft popup/interactive login.
        /// Evaluates which route to show and navigates the content area.
        /// </summary>
        private async Task OnLoginResultAsync(ServiceResult<string> loginResult)
        {
            try
            {
                // A failed login or blank token shows the first error and leaves the content view
                // unchanged; the finally block still clears IsLoading.
                if (loginResult.IsFailure || string.IsNullOrWhiteSpace(loginResult.Data))
                {
                    await Notifier.NotifyGenericErrors(_translationSource, loginResult.Errors.First());
                    return;
                }

                _startupLoadingViewModel.Message = _translationSource["SigningIn"];
                // The loading view replaces Home before any network call, so the step messages set
                // during evaluation are what is shown.
                ContentViewModel = _startupLoadingViewModel;
                await Task.Yield();

                var accessToken = loginResult.Data;

                var routeContext = await EvaluateOnlineRouteFromAccessTokenAsync(accessToken);
                // UserInitiatedLogin makes ShouldDisplayError show errors that stay silent at
                // startup, such as FetchingUserInfoFailed.
                await ShowRouteAsync(routeContext, RouteInvocation.UserInitiatedLogin);
            }
            catch (Exception ex)
            {
                // Return to Home when the evaluation or navigation threw.
                ContentViewModel = _homeViewModel;
                await Notifier.NotifyGenericErrors(_translationSource, new ErrorResult("ErrorOccurredWithMessage", ex.Message));
            }
            finally
            {
                // Runs on every outcome, including the early return and the exception path.
                _homeViewModel.IsLoading = false;
            }
        }

        /// <summary>
        /// Called once on app startup (from <see cref="Initialize"/>).
        /// Strategy: load from cache → evaluate offline route → if online,
        /// also evaluate the online route → pick the "higher" (more
        /// complete) one.  If offline, only the offline route is evaluated.
        /// </summary>
        public async Task Initialize()
        {
            _startupLoadingViewModel.Message = _translationSource["SigningIn"];
            await Task.Yield();


            // ── 1. Evaluate offline route (always safe) ──────────────
            var offlineRoute = await EvaluateOfflineRouteAsync();

            // ── Offline-only: show result and stop ───────────────────
            if (!_networkStatus.IsOnline)
            {
                // With no network the offline result is shown even when it is Home.
                _startupLoadingViewModel.Message = _translationSource["UsingOfflineLicense"];
                await Task.Yield();
                await ShowRouteAsync(offlineRoute, RouteInvocation.AppStartup);
                return;
            }

            // ── 2. Evaluate online route (silent, no user interaction)
            var onlineRoute = await EvaluateOnlineRouteSilentAsync();

            // ── 3. Pick the "higher" route ───────────────────────────
            //    Higher = more complete access.  Main > Purchasing > UserDetails > Home.
            if (RoutePriority(onlineRoute.Route) > RoutePriority(offlineRoute.Route))
            {
                // Example: offline gives Home (priority 0) because no license is stored, online
                // gives Main (3), so the online route is shown. Equal priorities, such as Main on
                // both sides, fall through to the offline route below.
                await ShowRouteAsync(onlineRoute, RouteInvocation.AppStartup);
                return;
            }

            // Both evaluated but offline is equal or higher → use offline
            _startupLoadingViewModel.Message = _translationSource["UsingOfflineLicense"];
            await Task.Yield();
            await ShowRouteAsync(offlineRoute, RouteInvocation.AppStartup);
        }

        // ── Offline license path ────────────────────────────────────

        private async Task<StartupRouteContext> EvaluateOfflineRouteAsync()
        {
            // Offline evaluation only ever yields Home or Main, so its priority is 0 or 3.
            _startupLoadingViewModel.Message = _translationSource["FetchingCachedUserInfo"];
            await Task.Yield();
            var cachedUser = await _userSessionManager.TryLoadCachedUserAsync();

            // With no cached user there is neither a user nor a token in the context, and the
            // reason NoCachedUser is not notified at startup.
            if (cachedUser == null)
            {
                var nfe = new ErrorResult("NoCachedUserAvailable");
                return new StartupRouteContext(StartupRoute.Home, null, null, RouteReason.NoCachedUser, nfe);
            }

            _startupLoadingViewModel.Message = _translationSource["FetchingOfflineLicense"];
            await Task.Yield();
            var stored = await _licenseTokenStore.TryLoadAsync();

            if (stored == null)
            {
                var e = new ErrorResult("NoOfflineLicenseAvailable");
                // The cached user is kept in the context even though the route falls back to Home.
                return new StartupRouteContext(StartupRoute.Home, null, cachedUser, RouteReason.NoOfflineLicense, e);
            }

            _startupLoadingViewModel.Message = _translationSource["ValidatingOfflineLicense"];
            await Task.Yield();
            // Only the JWT from the stored pair is used here.
            var (jwt, _) = stored.Value;
            var valid = await _licenseJwtValidationService.ValidateOfflineAsync(jwt);

            if (!valid)
            {
                var e = new ErrorResult("OfflineLicenseInvalid");
                return new StartupRouteContext(StartupRoute.Home, null, cachedUser, RouteReason.OfflineLicenseInvalid, e);
            }

            // Main with a null access token; the Main branch of ShowRouteAsync does not use the
            // token.
            return new StartupRouteContext(StartupRoute.Main, null, cachedUser, RouteReason.None, null);
        }

        // ── Online route evaluation (silent token acquisition) ──────

        private async Task<StartupRouteContext> EvaluateOnlineRouteSilentAsync()
        {
            // Try silent token (no UI popup)
            var tokenResult = await _authService.GetAccessTokenWithMicrosoftSilentAsync();

            // A failed silent acquisition gives Home with SilentAuthFailed; at startup
            // ShouldDisplayError reaches the AppStartup case and shows nothing.
            if (tokenResult.IsFailure || string.IsNullOrWhiteSpace(tokenResult.Data))
            {
                var e = tokenResult.Errors.First();
                return new StartupRouteContext(StartupRoute.Home, null, null, RouteReason.SilentAuthFailed, e);
            }

            return await EvaluateOnlineRouteFromAccessTokenAsync(tokenResult.Data);
        }

        /// <summary>
        /// Runs user fetch, profile check, license fetch and JWT validation in order, returning at
        /// the first failure with its route and reason. The token travels in every context so the
        /// UserDetails route can later save the profile with it.
        /// </summary>
        private async Task<StartupRouteContext> EvaluateOnlineRouteFromAccessTokenAsync(string accessToken)
        {
            // ── Fetch user details ───────────────────────────────────
            _startupLoadingViewModel.Message = _translationSource["FetchingUserInfo"];
            await Task.Yield();

            var userResult = await _userSessionManager.RefreshUserAsync(accessToken);

            // FetchingUserInfoFailed leads to Home and is notified only for a user-initiated
            // login.
            if (userResult.IsFailure || userResult.Data == null)
            {
                var e = userResult.Errors.First();
                return new StartupRouteContext(StartupRoute.Home, accessToken, null, RouteReason.FetchingUserInfoFailed, e);
            }

            var user = userResult.Data;

            // ── Profile incomplete? ─────────────────────────────────
            if (!user.ProfileSubmittedByUser)
            {
                var profileIncompleteError = new ErrorResult("ProfileIncomplete");
                // The fetched user is passed on so the profile form can be prefilled from it.
                return new StartupRouteContext(StartupRoute.UserDetails, accessToken, user, RouteReason.ProfileIncomplete, profileIncompleteError);
            }

            _startupLoadingViewModel.Message = _translationSource["CheckingLicense"];
            await Task.Yield();

            var licenseCheck = await _licenseService.GetLicenseAsync(accessToken, user.Id);

            if (!licenseCheck.IsSuccess)
            {
                var firstError = licenseCheck.Errors.First();
                // Device-related license errors become DeviceNotActivated, which is always
                // notified. Any other license error becomes LicenseFetchFailed, notified only
                // after a purchase activation. Both lead to Purchasing.
                if (firstError.ErrorKey == "DevicePermissionRevoked" || firstError.ErrorKey == "DeviceLimitReached")
                {
                    // Show purchasing page so the user can re-activate or buy a new device seat
                    return new StartupRouteContext(StartupRoute.Purchasing, accessToken, user, RouteReason.DeviceNotActivated, firstError);
                }
                return new StartupRouteContext(StartupRoute.Purchasing, accessToken, user, RouteReason.LicenseFetchFailed, firstError);
            }

            // The code assumes a successful license result always carries data.
            var jwt = licenseCheck.Data!.Token;

            _startupLoadingViewModel.Message = _translationSource["ValidatingLicense"];
            await Task.Yield();

            if (!await _licenseJwtValidationService.ValidateOnlineAsync(jwt))
            {
                // Clearing the stored token means a later offline evaluation finds nothing stored
                // and returns NoOfflineLicense; any exception from clearing is swallowed so
                // routing to Purchasing still happens.
                try { await _licenseTokenStore.ClearAsync(); } catch { }
                var e = new ErrorResult("LicenseInvalid");
                return new StartupRouteContext(StartupRoute.Purchasing, accessToken, user, RouteReason.LicenseInvalid, e);
            }

            return new StartupRouteContext(StartupRoute.Main, accessToken, user, RouteReason.None, null);
        }

        /// <summary>
        /// Displays the correct view for the given route context and
        /// shows an error notification if necessary.
        /// </summary>
        private async Task ShowRouteAsync(StartupRouteContext ctx, RouteInvocation routeInvocation)
        {
            switch (ctx.Route)
            {
                case StartupRoute.Home:
                    ContentViewModel = _homeViewModel;
                    break;

                case StartupRoute.Purchasing:
                    // The purchasing page is initialised before it becomes the content view.
                    await _purchasingViewModel.InitialiseAsync();
                    // When activation runs, the loading view is shown while main navigation
                    // initialises, then main navigation replaces it; the activation result is not
                    // inspected.
                    _purchasingViewModel.ActivateCommand.Subscribe(async (result) =>
                    {
                        _startupLoadingViewModel.Message = _translationSource["Loading"];
                        ContentViewModel = _startupLoadingViewModel;
                        await _mainNavigationViewModel.Initialize();
                        ContentViewModel = _mainNavigationViewModel;
                    });
                    ContentViewModel = _purchasingViewModel;
                    break;

                case StartupRoute.Main:
                    _startupLoadingViewModel.Message = _translationSource["Loading"];
                    ContentViewModel = _startupLoadingViewModel;
                    await _mainNavigationViewModel.Initialize();
                    ContentViewModel = _mainNavigationViewModel;
                    break;

                case StartupRoute.UserDetails:
                    // UserDetails needs both a user and a token; without either it falls back to
                    // Home, and the error check after the switch still runs.
                    if (ctx.User == null)
                    {
                        ContentViewModel = _homeViewModel;
                        break;
                    }

                    var accessToken = ctx.AccessToken;
                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        ContentViewModel = _homeViewModel;
                        break;
                    }

                    // A fresh profile view model comes from the service provider on each visit, is
                    // prefilled from the fetched user and wrapped as a single-tab navigation.
                    var vm = ActivatorUtilities.CreateInstance<UserProfileViewModel>(_serviceProvider, true);
                    vm.PrefillFrom(ctx.User);

                    var wrappedViewModel = new SingleTabNavigationViewModel<UserProfileViewModel>(vm);

                    // Saving sends the form fields with the same access token. A failure returns
                    // to the form with the first error. Success re-runs the online evaluation as
                    // UserSubmittedDetails, so a still-incomplete profile returns to UserDetails
                    // and this time shows ProfileIncomplete.
                    vm.SaveCommand.Subscribe(async (result) =>
                    {
                        _startupLoadingViewModel.Message = _translationSource["SavingUserInfo"];
                        ContentViewModel = _startupLoadingViewModel;
                        var updateResult = await _userSessionManager.UpdateProfileAsync(accessToken, new Services.User.Models.UpdateUserRequest(vm.FirstName, vm.LastName, vm.Phone, vm.Email, vm.PreferredName, vm.Company));

                        if (updateResult.IsFailure)
                        {
                            // The same wrapped form is shown again, so entered values stay on
                            // screen.
                            ContentViewModel = wrappedViewModel;
                            await Notifier.NotifyGenericErrors(_translationSource, updateResult.Errors.First());
                            return;
                        }

                        // Profile saved successfully — continue to license check
                        try
                        {
                            var newCtx = await EvaluateOnlineRouteFromAccessTokenAsync(accessToken);
                            await ShowRouteAsync(newCtx, RouteInvocation.UserSubmittedDetails);
                        }
                        catch (Exception ex)
                        {
                            // Return to this page when the re-evaluation threw.
                            ContentViewModel = wrappedViewModel;
                            await Notifier.NotifyGenericErrors(_translationSource, new ErrorResult("ErrorOccurredWithMessage", ex.Message));
                        }
                    });
                    ContentViewModel = wrappedViewModel;
                    break;

                default:
                    // Any unlisted route value falls back to Home.
                    ContentViewModel = _homeViewModel;
                    break;
            }

            // Show error notification if the reason is user-relevant
            if (ShouldDisplayError(ctx, routeInvocation))
                await Notifier.NotifyGenericErrors(_translationSource, ctx.Error!);
        }

        /// <summary>
        /// Example: ProfileIncomplete at startup returns false, but after the user submits details
        /// it returns true. DeviceNotActivated is always shown, and a context without an error is
        /// never shown.
        /// </summary>
        private static bool ShouldDisplayError(StartupRouteContext ctx, RouteInvocation invocation)
        {
            if (ctx.Error == null)
                return false;

            // Definitely show errors that are directly caused by user actions
            if (ctx.Reason == RouteReason.FetchingUserInfoFailed)
                return invocation == RouteInvocation.UserInitiatedLogin;

            if (ctx.Reason == RouteReason.ProfileIncomplete)
                return invocation == RouteInvocation.UserSubmittedDetails;

            if (ctx.Reason == RouteReason.LicenseFetchFailed)
                return invocation == RouteInvocation.PostPurchaseActivation;

            if (ctx.Reason == RouteReason.DeviceNotActivated)
                return true; // always show — user needs to re-activate or purchase

            // Remaining reasons, such as NoCachedUser, NoOfflineLicense, OfflineLicenseInvalid,
            // SilentAuthFailed and LicenseInvalid, are silent at startup and shown for every other
            // invocation.
            return invocation switch
            {
                RouteInvocation.AppStartup => false,
                RouteInvocation.UserInitiatedLogin => true,
                RouteInvocation.UserSubmittedDetails => true,
                RouteInvocation.PostPurchaseActivation => true,
                _ => true,
            };
        }

        /// <summary>
        /// Higher = more complete app access.  Used to pick the best route
        /// when both online and offline evaluations finish.
        /// </summary>
        private static int RoutePriority(StartupRoute route) => route switch
        {
            StartupRoute.Main => 3,
            StartupRoute.Purchasing => 2,
            StartupRoute.UserDetails => 1,
            _ => 0, // Home
        };
    }
}
