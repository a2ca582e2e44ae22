/*
 * Runs the main window by swapping ContentViewModel between the long-lived main navigation host
 * and short-lived settings or account hosts that it resolves from the service provider. The
 * constructor wires reactive subscriptions so that changes to theme, culture, current ensemble and
 * the inner host's content raise notifications for the properties derived from them. It also
 * listens on the message bus for sign-out and settings-import requests. Initialize must be awaited
 * once after construction to load the main host, languages and ensembles. Every settings save,
 * in-place save and import ends in ReinitialiseMainViewModelsAfterSettingsChangeAsync. Async
 * settings steps compare their host against _settingsNavigationHostViewModel and stop when a newer
 * session or a release has replaced it.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Helpers;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.CrossPlatform;
using rallezo.Services.Diagnostics;
using rallezo.Services.Ensembles;
using rallezo.Services.Ensembles.Models;
using rallezo.Services.Helpers;
using rallezo.Services.License;
using rallezo.Services.Pdf;
using rallezo.Services.Results;
using rallezo.Services.Settings;
using rallezo.Services.SettingsExchange;
using rallezo.Services.User;
using rallezo.Utilities;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.Home;
using rallezo.ViewModels.Navigation;
using rallezo.Views.Dialogs;
using ReactiveUI;
using Paths = rallezo.Paths;

namespace rallezo.ViewModels;

public class MainWindowViewModel : ViewModelBase, IScreen
{
    private ILogger<MainWindowViewModel> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IDiagnosticsService _diagnosticsService;

    private readonly TranslationSource _translationSource;
    private readonly ISettingsService _settingsService;
    private readonly IUserSessionManager _userSessionManager;
    private readonly IEnsembleService _ensembleService;
    private readonly ICurrentEnsemble _currentEnsemble;
    private readonly ThemeSwitcher _themeSwitcher;
    private readonly ICurrentLicense _currentLicense;
    private readonly ICrossPlatformService _crossPlatformService;

    public IUserSessionManager UserSessionManager => _userSessionManager;
    public TranslationSource TranslationSource => _translationSource;
    public int TitleBarHeight => 40;

    /// <summary>
    /// The collection instance is kept and refilled in place, so bindings to it stay attached; only
    /// RefreshEnsemblesAsync changes its contents.
    /// </summary>
    public ObservableCollection<EnsembleModel> Ensembles { get; } = [];


    private readonly MainNavigationHostViewModel _mainNavigationHostViewModel;
    /// <summary>
    /// Null when no settings page is open. Each OpenSettingsAsync call overwrites it, so it also
    /// serves as the session token that stale continuations check with ReferenceEquals.
    /// </summary>
    private SettingsNavigationHostViewModel? _settingsNavigationHostViewModel;
    private AccountNavigationHostViewModel? _accountNavigationHostViewModel;
    /// <summary>
    /// Set only by RefreshEnsemblesAsync, to the Ensembles entry whose Id matches the current
    /// ensemble id, or null when none matches.
    /// </summary>
    private EnsembleModel? _currentEnsembleModel;

    /// <summary>
    /// Starts as the main host; the ContentViewModel setter also raises ShowEnsembleMenu and
    /// ShowUndoRedo because both are computed from it.
    /// </summary>
    private NavigationHostViewModelBase _contentViewModel;

    private string _title;
    private ObservableCollection<CultureInfo> _languages = [];
    /// <summary>
    /// Subscription to the open settings session's SavedInPlace stream; it is disposed before
    /// resubscribing and in ReleaseSettings, so a closed page no longer triggers reinitialisation.
    /// </summary>
    private IDisposable? _settingsSavedInPlace;

    public MainWindowViewModel(ILogger<MainWindowViewModel> logger, IServiceProvider serviceProvider,
        IDiagnosticsService diagnosticsService,
        MainNavigationHostViewModel mainNavigationHostViewModel,
        TranslationSource translationSource,
        ISettingsService settingsService, IAuthService authService,
        IUserSessionManager userSessionManager, IEnsembleService ensembleService, ICurrentEnsemble currentEnsemble,
        ThemeSwitcher themeSwitcher,
        ICurrentLicense currentLicense,
        ICrossPlatformService crossPlatformService)
    {
        _logger = logger;
        _title = "Orchestra Librarian's Toolkit";
        _serviceProvider = serviceProvider;
        _diagnosticsService = diagnosticsService;
        _mainNavigationHostViewModel = mainNavigationHostViewModel;
        _contentViewModel = _mainNavigationHostViewModel;
        _translationSource = translationSource;
        _settingsService = settingsService;
        _userSessionManager = userSessionManager;
        _ensembleService = ensembleService;
        _currentEnsemble = currentEnsemble;
        _themeSwitcher = themeSwitcher;
        _currentLicense = currentLicense;
        _crossPlatformService = crossPlatformService;

        // ShowUndoRedo also depends on the inner host's content, which changes without passing
        // through this class, so the change is watched here and re-raised.
        _mainNavigationHostViewModel.WhenAnyValue(host => host.ContentViewModel)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(ShowUndoRedo));
            });

        // Each value the command emits is a tab name, which OpenSettingsAsync passes on to select
        // that tab.
        _mainNavigationHostViewModel.MainNavigationViewModel.OpenSettingsCommand.Subscribe(async input =>
        {
            await OpenSettingsAsync(input);
        });

        _mainNavigationHostViewModel.MainNavigationViewModel.OpenAccountsCommand.Subscribe(async input =>
        {
            await OpenAccountsAsync(input);
        });


        OpenLinkCommand = ReactiveCommand.CreateFromTask<string>(OpenLink);
        SendDiagnosticsCommand = ReactiveCommand.CreateFromTask(SendDiagnostics);
        AboutCommand = ReactiveCommand.CreateFromTask(ShowAboutAsync);
        SetLanguageCommand = ReactiveCommand.Create<CultureInfo>(SetLanguage);
        SetThemeCommand = ReactiveCommand.CreateFromTask<AppTheme>(theme => _themeSwitcher.SetAsync(theme));

        _themeSwitcher.WhenAnyValue(t => t.Theme).Subscribe(_ =>
        {
            this.RaisePropertyChanged(nameof(IsFollowWindowsTheme));
            this.RaisePropertyChanged(nameof(IsLightTheme));
            this.RaisePropertyChanged(nameof(IsDarkTheme));
        });

        SignOutCommand = ReactiveCommand.CreateFromTask(SignOutAsync);

        SetEnsembleCommand = ReactiveCommand.CreateFromTask<EnsembleModel>(ensemble =>
            _currentEnsemble.SetAsync(ensemble.Id));

        // RefreshEnsembles only posts the reload to the UI dispatcher, so the collection is
        // changed on the UI thread whichever thread raises the event.
        _currentEnsemble.Changed += (_, _) => RefreshEnsembles();

        // Skip(1) drops the value that WhenAnyValue emits on subscription, so ensembles reload
        // only on real culture changes; the first load happens in Initialize.
        _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Skip(1)
            .Subscribe(_ => RefreshEnsembles());

        // Without Skip, the initial emission also fills in the language and ensemble labels.
        _translationSource.WhenAnyValue(t => t.CurrentCulture)
            .Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(LanguageCode));
                this.RaisePropertyChanged(nameof(LanguageMenuName));
                this.RaisePropertyChanged(nameof(EnsembleMenuName));
            });

        // EnsembleMenuName depends on the selected ensemble as well as on the culture.
        this.WhenAnyValue(vm => vm.CurrentEnsemble)
            .Subscribe(_ => this.RaisePropertyChanged(nameof(EnsembleMenuName)));

        // The contract strings must match those used by the publishers, or the payloads are never
        // received.
        MessageBus.Current.Listen<SignOutRequestedPayload>("SignOutRequested")
            .Subscribe(async void (_) => await SignOutAsync());

        MessageBus.Current.Listen<SettingsImportCompletedPayload>("SettingsImportCompleted")
            .Subscribe(async void (_) => await HandleSettingsImportCompletedAsync());
    }

    /// <summary>
    /// Languages come from the "LocalisationSettings.SupportedLanguages" setting as culture names
    /// and are sorted by native name; a name that .NET does not recognise makes new CultureInfo
    /// throw CultureNotFoundException.
    /// </summary>
    public async Task Initialize()
    {
        await _mainNavigationHostViewModel.Initialize();

        var languages = (await _settingsService.ReadSettingAsync<string[]>("LocalisationSettings.SupportedLanguages"))
            .Select(c => new CultureInfo(c)).OrderBy(c => c.NativeName);

        // Appends, so a second Initialize call would list each language twice.
        Languages.AddRange(languages);

        await RefreshEnsemblesAsync();
    }

    public EnsembleModel? CurrentEnsemble
    {
        get => _currentEnsembleModel;
        private set => this.RaiseAndSetIfChanged(ref _currentEnsembleModel, value);
    }

    /// <summary>
    /// False when there is one ensemble or none, since there is nothing to switch to, and also
    /// while a settings or account page replaces the main host.
    /// </summary>
    public bool ShowEnsembleMenu => Ensembles.Count > 1 && ContentViewModel == _mainNavigationHostViewModel;

    public MainNavigationViewModel MainNavigation => _mainNavigationHostViewModel.MainNavigationViewModel;

    /// <summary>
    /// True only when the main host is shown and its inner content is the navigation view itself,
    /// not a loading screen or the home view.
    /// </summary>
    public bool ShowUndoRedo =>
        ContentViewModel == _mainNavigationHostViewModel &&
        _mainNavigationHostViewModel.ContentViewModel == _mainNavigationHostViewModel.MainNavigationViewModel;

    public ICommand SetEnsembleCommand { get; }

    /// <summary>
    /// Returns before the reload finishes. Callers include background work such as reinitialisation
    /// under Task.Run, so the posting keeps collection changes on the UI thread.
    /// </summary>
    private void RefreshEnsembles() =>
        Dispatcher.UIThread.Post(async () => await RefreshEnsemblesAsync());

    /// <summary>
    /// The list is replaced only when it differs under EnsembleModel's default equality, so an
    /// unchanged menu is not rebuilt. The current ensemble is then looked up in the refreshed list,
    /// and ShowEnsembleMenu is raised because the count may have changed.
    /// </summary>
    private async Task RefreshEnsemblesAsync()
    {
        var ensembles = await _ensembleService.GetEnsemblesAsync();
        var currentId = await _currentEnsemble.GetIdAsync();

        if (!Ensembles.SequenceEqual(ensembles))
        {
            Ensembles.Clear();
            Ensembles.AddRange(ensembles);
        }

        CurrentEnsemble = Ensembles.FirstOrDefault(e => e.Id == currentId);
        this.RaisePropertyChanged(nameof(ShowEnsembleMenu));
    }

    public NavigationHostViewModelBase ContentViewModel
    {
        get => _contentViewModel;
        set
        {
            this.RaiseAndSetIfChanged(ref _contentViewModel, value);
            this.RaisePropertyChanged(nameof(ShowEnsembleMenu));
            this.RaisePropertyChanged(nameof(ShowUndoRedo));
        }
    }

    public string Title
    {
        get => _title;
        set => this.RaiseAndSetIfChanged(ref _title, value);
    }


    public ObservableCollection<CultureInfo> Languages
    {
        get => _languages;
        set => this.RaiseAndSetIfChanged(ref _languages, value);
    }

    public ICommand SetLanguageCommand { get; }
    public ICommand SetThemeCommand { get; }

    public bool IsFollowWindowsTheme => _themeSwitcher.Theme == AppTheme.FollowWindows;
    public bool IsLightTheme => _themeSwitcher.Theme == AppTheme.Light;
    public bool IsDarkTheme => _themeSwitcher.Theme == AppTheme.Dark;

    private void SetLanguage(CultureInfo culture)
    {
        _translationSource.CurrentCulture = culture;
    }

    /// <summary>
    /// Shows a loading screen inside the main host and runs the settings initialisation on the
    /// thread pool. If another open or a sign-out replaced the session field during that await,
    /// this session is disposed without being wired or shown.
    /// </summary>
    private async Task OpenSettingsAsync(string input)
    {
        _mainNavigationHostViewModel.ContentViewModel = new StartupLoadingViewModel();

        var settings = _serviceProvider.GetRequiredService<SettingsNavigationHostViewModel>();
        _settingsNavigationHostViewModel = settings;

        settings.SettingsNavigationViewModel.SetSelectedTab(input);
        await Task.Run(settings.SettingsNavigationViewModel.InitialiseAsync);

        if (!ReferenceEquals(_settingsNavigationHostViewModel, settings))
        {
            settings.SettingsNavigationViewModel.Dispose();
            settings.Dispose();
            return;
        }

        _settingsSavedInPlace?.Dispose();
        // Each in-place save reinitialises the main tools on the thread pool; SelectMany lets
        // overlapping saves run at the same time.
        _settingsSavedInPlace = settings.SettingsNavigationViewModel.SavedInPlace
            .SelectMany(_ => Observable.FromAsync(() => Task.Run(ReinitialiseMainViewModelsAfterSettingsChangeAsync)))
            .Subscribe();

        // Take(1) ends the subscription after the first cancel. ObserveOn moves CloseSettings onto
        // the main thread because it sets bound properties.
        settings.SettingsNavigationViewModel.CancelCommand.Take(1).ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => CloseSettings(settings));

        // A flag is required to prevent double-clicks
        var saving = false;
        // The command emits a bool; only true values pass, and the captured flag is shared by
        // every emission in this session.
        settings.SettingsNavigationViewModel.SaveSettingsCommand
            .Where(canSave => canSave && !saving)
            .SelectMany(
                _ => Observable
                    .FromAsync(async () =>
                    {
                        saving = true;
                        try
                        {
                            // The loading message is shown in the main host before saving, so the
                            // settings page is hidden while the save runs.
                            _mainNavigationHostViewModel.ContentViewModel = new StartupLoadingViewModel
                            {
                                Message = _translationSource["SavingSettings"]
                            };
                            ContentViewModel = _mainNavigationHostViewModel;

                            // Awaiting an empty job at Render priority lets the loading screen
                            // draw before the background work starts.
                            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

                            // Yields null on success or the SettingsNotSavedException; the finally
                            // block clears the flag even when reinitialisation throws.
                            return await Task.Run(() => SaveSettingsAndReinitialiseVms(settings));
                        }
                        finally
                        {
                            saving = false;
                        }
                    })
                    .ObserveOn(RxSchedulers.MainThreadScheduler)
                    .SelectMany(notSaved => Observable.FromAsync(() => AfterSavingSettingsAsync(settings, notSaved))))
            .Subscribe();

        ContentViewModel = settings;
    }

    /// <summary>
    /// Calls for a session that is no longer current do nothing. Otherwise the inner host goes back
    /// to the navigation view before the session is released.
    /// </summary>
    private void CloseSettings(SettingsNavigationHostViewModel settings)
    {
        if (!ReferenceEquals(_settingsNavigationHostViewModel, settings))
        {
            return;
        }

        _mainNavigationHostViewModel.ContentViewModel = _mainNavigationHostViewModel.MainNavigationViewModel;

        ContentViewModel = _mainNavigationHostViewModel;

        ReleaseSettings();
    }

    /// <summary>
    /// Every step is null-conditional, so with no open session it only clears the fields.
    /// </summary>
    private void ReleaseSettings()
    {
        _settingsSavedInPlace?.Dispose();
        _settingsSavedInPlace = null;
        _settingsNavigationHostViewModel?.SettingsNavigationViewModel.Dispose();
        _settingsNavigationHostViewModel?.Dispose();
        _settingsNavigationHostViewModel = null;
    }

    /// <summary>
    /// On success the page closes. On failure, and only if this session is still current, the
    /// settings page is shown again before the error is reported.
    /// </summary>
    private async Task AfterSavingSettingsAsync(SettingsNavigationHostViewModel settings,
        SettingsNotSavedException? notSaved)
    {
        if (notSaved is null)
        {
            CloseSettings(settings);
            return;
        }

        if (!ReferenceEquals(_settingsNavigationHostViewModel, settings))
        {
            return;
        }

        ContentViewModel = settings;
        await Notifier.NotifyGenericErrors(_translationSource, notSaved);
    }

    /// <summary>
    /// Reinitialisation runs whether or not the save threw SettingsNotSavedException; any other
    /// exception type propagates and skips it.
    /// </summary>
    private async Task<SettingsNotSavedException?> SaveSettingsAndReinitialiseVms(
        SettingsNavigationHostViewModel settings)
    {
        SettingsNotSavedException? notSaved = null;
        try
        {
            await settings.SettingsNavigationViewModel.SaveSettingsAsync();
        }
        catch (SettingsNotSavedException e)
        {
            // Caller will check the returned value
            notSaved = e;
        }

        await ReinitialiseMainViewModelsAfterSettingsChangeAsync();
        return notSaved;
    }

    /// <summary>
    /// The PDF rendering service forgets its settings before the tools reinitialise. The tools are
    /// then awaited one after another in a fixed order, so an exception in one leaves the later
    /// ones uninitialised.
    /// </summary>
    private async Task ReinitialiseMainViewModelsAfterSettingsChangeAsync()
    {
        _serviceProvider.GetRequiredService<IPdfRenderingService>().ForgetSettings();

        RefreshEnsembles();

        await _mainNavigationHostViewModel.MainNavigationViewModel.EditingViewModel.InitialiseAsync();
        await _mainNavigationHostViewModel.MainNavigationViewModel.PrintingViewModel.InitialiseAsync();
        await _mainNavigationHostViewModel.MainNavigationViewModel.FileNamingViewModel.InitialiseAsync();
        await _mainNavigationHostViewModel.MainNavigationViewModel.PaginationViewModel.InitialiseAsync();
        await _mainNavigationHostViewModel.MainNavigationViewModel.TacetViewModel.InitialiseAsync();
        await _mainNavigationHostViewModel.MainNavigationViewModel.ExportViewModel.InitialiseAsync();
    }

    /// <summary>
    /// If a sign-out or another open replaced the session field during the await, the page is not
    /// shown. The close handler restores the navigation view, clears the field and disposes the
    /// inner view model.
    /// </summary>
    private async Task OpenAccountsAsync(string input)
    {
        _mainNavigationHostViewModel.ContentViewModel = new StartupLoadingViewModel();

        var account = _serviceProvider.GetRequiredService<AccountNavigationHostViewModel>();
        _accountNavigationHostViewModel = account;

        account.AccountNavigationViewModel.SetSelectedTab(input);
        await Task.Run(account.AccountNavigationViewModel.InitialiseAsync);

        if (!ReferenceEquals(_accountNavigationHostViewModel, account))
        {
            return;
        }

        account.AccountNavigationViewModel.CloseCommand.Take(1).ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ =>
            {
                _mainNavigationHostViewModel.ContentViewModel = _mainNavigationHostViewModel.MainNavigationViewModel;
                ContentViewModel = _mainNavigationHostViewModel;
                _accountNavigationHostViewModel = null;
                account.AccountNavigationViewModel.Dispose();
            });

        ContentViewModel = _accountNavigationHostViewModel;
    }

    public RoutingState Router { get; }

    public ICommand OpenLinkCommand { get; }

    /// <summary>
    /// When TryOpenLink returns false, the localised message with the link is wrapped in an
    /// exception so the generic error notifier can show it.
    /// </summary>
    public async Task OpenLink(string link)
    {
        if (!LinkHelper.TryOpenLink(link))
        {
            var ex = new Exception(_translationSource.GetStringWithLiteralArguments("UnableToOpenLink", link));
            await Notifier.NotifyGenericErrors(_translationSource, ex);
        }
    }

    public ICommand SendDiagnosticsCommand { get; }

    /// <summary>
    /// A dialog result of None means it was dismissed without sending. Any other result saves the
    /// dialog's choices, collects the log and print-diagnostics files (passing 7 to GetLatestFiles
    /// for each pattern) plus the crash log and database paths, then runs the send inside a loading
    /// dialog via ActionAsync.
    /// </summary>
    public async Task SendDiagnostics()
    {
        var sdvm = _serviceProvider.GetRequiredService<SendDiagnosticsDialogViewModel>();
        await sdvm.InitialiseAsync();

        var sendDiagnosticsDialog = new SendDiagnosticsDialogView { DataContext = sdvm };

        var model =
            new ContentDialogParamsModel<SendDiagnosticsDialogView>(
                _translationSource, _translationSource["SendDiagnosticsToSupport"], sendDiagnosticsDialog, true, false,
                FluentAvalonia.UI.Controls.FAContentDialogButton.Primary, _translationSource["Send"],
                null, _translationSource["Cancel"]
            );

        var result = await rallezo.Interactions.Interactions.ShowSendDiagnosticsDialog.Handle(model);

        if (result != FluentAvalonia.UI.Controls.FAContentDialogResult.None)
        {
            await sdvm.SaveAsync();

            var logFiles = DiagnosticsService.GetLatestFiles(Paths.LogsFolder, "logs*.txt", 7).ToList();
            var printDiagnosticFiles = DiagnosticsService.GetLatestFiles(Paths.LogsFolder, "print-diagnostics*.jsonl", 7);

            var crashLogsPath = Paths.CrashLog;

            var databasePath = Paths.Database;

            async Task<ServiceResult<string>> SendDiagnosticsFunc()
            {
                return await _diagnosticsService.SendDiagnosticsAsync(logFiles, printDiagnosticFiles, crashLogsPath, databasePath, sdvm.Model);
            }

            // Flushes buffered NLog targets so recent entries are on disk before the log files are
            // read for sending.
            LogManager.Flush();

            var loadingViewModel = new LoadingDialogContentViewModel(_translationSource)
            {
                ActionAsync = SendDiagnosticsFunc, Message = _translationSource["SendingDiagnosticsToSupport"]
            };

            var loadingModel = new LoadingDialogParamsModel(
                _translationSource, loadingViewModel, _translationSource["Sending"], null, null, null);

            await Interactions.Interactions.ShowLoadingDialog.Handle(loadingModel);
        }
    }

    /// <summary>
    /// For example, a French culture gives "FR".
    /// </summary>
    public string LanguageCode => _translationSource.CurrentCulture.TwoLetterISOLanguageName.ToUpperInvariant();

    /// <summary>
    /// The native name is title-cased with English casing rules, so "français" becomes "Français"
    /// before it is inserted into the localised string.
    /// </summary>
    public string LanguageMenuName => _translationSource.GetStringWithLiteralArguments("LanguageMenuName",
        CultureInfo.GetCultureInfo("en").TextInfo.ToTitleCase(_translationSource.CurrentCulture.NativeName));

    /// <summary>
    /// An empty argument is used when no ensemble is selected.
    /// </summary>
    public string EnsembleMenuName => _translationSource.GetStringWithLiteralArguments("EnsembleMenuName",
        CurrentEnsemble?.DisplayName ?? "");

    public ICommand AboutCommand { get; }

    /// <summary>
    /// The display name takes the preferred name when it is non-empty, otherwise the first name,
    /// then the last name, drops blank parts and joins them with spaces. For example, preferred "",
    /// first "A" and last "B" give "A B". The ensemble is reported only when the menu is shown and
    /// the license only when someone is signed in. The installer is MicrosoftStore only for a
    /// packaged Windows app and Velopack otherwise.
    /// </summary>
    public AboutDialogViewModel AboutNow()
    {
        var user = _userSessionManager.UserSessionContext.IsLoggedIn
            ? _userSessionManager.UserSessionContext.CurrentUser
            : null;

        var signedInUserName = string.Join(" ",
            new[] { user?.PreferredName is { Length: > 0 } preferredName ? preferredName : user?.FirstName, user?.LastName }
                .Where(n => !string.IsNullOrWhiteSpace(n)));

        string os = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        var installer = OperatingSystem.IsWindows() && _crossPlatformService.IsPackagedWindowsApp()
            ? AboutInstaller.MicrosoftStore
            : AboutInstaller.Velopack;

        var aboutFacts = new AboutFacts(
            ApplicationVersionHelper.GetVersionNumber(),
            installer,
            os,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            signedInUserName.Length > 0 ? signedInUserName : null,
            user?.Email,
            ShowEnsembleMenu ? CurrentEnsemble?.DisplayName : null,
            user is null ? null : _currentLicense.Details,
            DateTime.Today);

        return new AboutDialogViewModel(_translationSource, aboutFacts);
    }

    private async Task ShowAboutAsync()
    {
        var aboutDialog = AboutNow();

        var modalParams = new ContentDialogParamsModel<AboutDialogViewModel>(
            _translationSource, _translationSource["About"], aboutDialog, false, false,
            FluentAvalonia.UI.Controls.FAContentDialogButton.Close, null,
            null, _translationSource["Close"]);

        await rallezo.Interactions.Interactions.ShowAboutDialog.Handle(modalParams);
    }

    public ICommand SignOutCommand { get; }

    /// <summary>
    /// Shows a loading message and lets it render before signing out, then clears the license only
    /// on success. On failure, the inner navigation view is restored and the errors are reported.
    /// On success, history is forgotten, the home view is shown, and any account or settings
    /// session is disposed.
    /// </summary>
    private async Task SignOutAsync()
    {
        _mainNavigationHostViewModel.ContentViewModel = new StartupLoadingViewModel
        {
            Message = _translationSource["SigningOut"]
        };

        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

        var result = await _userSessionManager.SignOutAsync();

        if (result.IsSuccess)
        {
            _currentLicense.Clear();
        }

        if (result.IsFailure)
        {
            _mainNavigationHostViewModel.ContentViewModel = _mainNavigationHostViewModel.MainNavigationViewModel;

            await Notifier.NotifyGenericErrors(_translationSource, result.Errors);
        }
        else
        {
            await _mainNavigationHostViewModel.MainNavigationViewModel.ForgetHistoryAsync();

            _mainNavigationHostViewModel.ContentViewModel = _mainNavigationHostViewModel.HomeViewModel;

            ContentViewModel = _mainNavigationHostViewModel;

            _accountNavigationHostViewModel?.AccountNavigationViewModel.Dispose();
            _accountNavigationHostViewModel = null;

            ReleaseSettings();
        }
    }

    /// <summary>
    /// Acts only while a settings page is open. It shows a loading screen in the main host,
    /// reinitialises the tools on the thread pool, and then closes that same session through
    /// CloseSettings's staleness check.
    /// </summary>
    private async Task HandleSettingsImportCompletedAsync()
    {
        var settings = _settingsNavigationHostViewModel;
        if (settings is null)
        {
            return;
        }

        _mainNavigationHostViewModel.ContentViewModel = new StartupLoadingViewModel
        {
            Message = _translationSource["Loading"]
        };
        ContentViewModel = _mainNavigationHostViewModel;

        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);

        await Task.Run(ReinitialiseMainViewModelsAfterSettingsChangeAsync);

        CloseSettings(settings);
    }
}
