/*
 * Decides which navigation host fills the main window. The main host is shown by default; the
 * settings and account hosts are resolved from the service provider whenever they are opened.
 * Opening either one shows a loading view inside the main host and initialises the new host on a
 * background thread. It then subscribes once to that host's close, cancel or save commands, and
 * only after that switches ContentViewModel. Saving, settings import and sign-out each show a
 * loading message, yield to the dispatcher so it is drawn, do their work and then restore the main
 * host. The class also exposes language selection and the send-diagnostics dialog flow.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using rallezo.Infrastructure.Helpers;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.Diagnostics;
using rallezo.Services.Helpers;
using rallezo.Services.Results;
using rallezo.Services.Settings;
using rallezo.Services.SettingsExchange;
using rallezo.Services.User;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.Home;
using rallezo.ViewModels.Navigation;
using rallezo.Views.Dialogs;
using ReactiveUI;

namespace rallezo.ViewModels;

public class MainWindowViewModel : ViewModelBase, IScreen
{
    private ILogger<MainWindowViewModel> _logger;
    
    private readonly IServiceProvider _serviceProvider;
    private readonly IDiagnosticsService _diagnosticsService;
    private readonly TranslationSource _translationSource;
    private readonly ISettingsService _settingsService;
    private readonly IUserSessionManager _userSessionManager;

    private readonly MainNavigationHostViewModel _mainNavigationHostViewModel;
    /// <summary>
    /// Non-null only while settings are open. HandleSettingsImportCompletedAsync uses null to mean
    /// that no settings page is showing.
    /// </summary>
    private SettingsNavigationHostViewModel? _settingsNavigationHostViewModel;
    private AccountNavigationHostViewModel? _accountNavigationHostViewModel;

    /// <summary>
    /// Holds the host the window displays. The constructor sets it to the main host, and every
    /// close path sets it back to the main host.
    /// </summary>
    private NavigationHostViewModelBase _contentViewModel;
    public IUserSessionManager UserSessionManager => _userSessionManager;
    public TranslationSource TranslationSource => _translationSource;
    private string _title;

    /// <summary>
    /// Returns 54 on macOS 26 or later and 40 everywhere else, including older macOS. It is a
    /// getter only with no change notification, so it is read once per binding.
    /// </summary>
    public int TitleBarHeight
    {
        get
        {
            if (OperatingSystem.IsMacOSVersionAtLeast(26))
            {
                return 54;
            }
            return 40;
        }
    }
    
    private ObservableCollection<CultureInfo> _languages = new();

    public MainWindowViewModel(
        ILogger<MainWindowViewModel> logger,
        IServiceProvider serviceProvider,
        IDiagnosticsService diagnosticsService,
        MainNavigationHostViewModel mainNavigationHostViewModel,
        TranslationSource translationSource,
        ISettingsService settingsService,
        IAuthService authService,
        IUserSessionManager userSessionManager
        )
    {
        _logger = logger;
        _title = "Orchestra Librarian's Toolkit - " + ApplicationVersionHelper.GetFormattedVersionNumber();
        _serviceProvider = serviceProvider;
        _diagnosticsService = diagnosticsService;
        _mainNavigationHostViewModel = mainNavigationHostViewModel;
        _contentViewModel = _mainNavigationHostViewModel;
        _translationSource = translationSource;
        _settingsService = settingsService;
        _userSessionManager = userSessionManager;
        
        // Each execution of these navigation commands passes its string result on as the tab to
        // preselect in the host being opened.
        _mainNavigationHostViewModel.MainNavigationViewModel.OpenSettingsCommand.Subscribe(async input => await OpenSettingsAsync(input));
        _mainNavigationHostViewModel.MainNavigationViewModel.OpenAccountsCommand.Subscribe(async input => await OpenAccountsAsync(input));
        
        OpenLinkCommand = ReactiveCommand.CreateFromTask<string>(OpenLink);
        SendDiagnosticsCommand = ReactiveCommand.CreateFromTask(SendDiagnostics);
        SetLanguageCommand = ReactiveCommand.Create<CultureInfo>(SetLanguage);
        SignOutCommand = ReactiveCommand.CreateFromTask(SignOutAsync);
        
        // These strings are message keys and must match the ones the publishers use, or the
        // handlers never fire.
        MessageBus.Current.Listen<SignOutRequestedPayload>("SignOutRequested")
            .Subscribe(async (_) =>
            {
                await SignOutAsync();
            });
        
        MessageBus.Current.Listen<SettingsImportCompletedPayload>("SettingsImportCompleted")
            .Subscribe(async _ => { await HandleSettingsImportCompletedAsync(); });
    }

    /// <summary>
    /// Must be awaited after construction. The language list is empty until it finishes. Each call
    /// appends the configured cultures again, sorted by NativeName, so a second call would
    /// duplicate every entry.
    /// </summary>
    public async Task Initialize()
    {
        await _mainNavigationHostViewModel.Initialize();
        var supportedLanguages = await _settingsService.ReadSettingAsync<string[]>(
            "LocalisationSettings.SupportedLanguages");
        var supportedCultures = supportedLanguages.Select(c => new CultureInfo(c)).OrderBy(c => c.NativeName);
        Languages.AddRange(supportedCultures);
        
    }
    
    public NavigationHostViewModelBase ContentViewModel
    {
        get => _contentViewModel;
        set => this.RaiseAndSetIfChanged(ref _contentViewModel, value);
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

    /// <summary>
    /// Changing the culture only updates _translationSource; the Languages list is left as it is.
    /// </summary>
    private void SetLanguage(CultureInfo culture)
    {
        _translationSource.CurrentCulture = culture;
    }

    private async Task OpenSettingsAsync(string? input = null)
    {
        // The placeholder appears inside the main host, which the window is still showing, because
        // ContentViewModel is not switched until the end of this method.
        _mainNavigationHostViewModel.ContentViewModel = new StartupLoadingViewModel();
        _settingsNavigationHostViewModel = _serviceProvider.GetRequiredService<SettingsNavigationHostViewModel>();
        _settingsNavigationHostViewModel.SettingsNavigationViewModel.SetSelectedTab(input);
        
        // Runs the settings initialisation on a thread-pool thread so the UI can render the
        // loading view meanwhile.
        await Task.Run(_settingsNavigationHostViewModel.SettingsNavigationViewModel.InitialiseAsync);
        
        // Take(1) ends each subscription after its first execution, so one opened settings host
        // closes at most once.
        _settingsNavigationHostViewModel.SettingsNavigationViewModel.CancelCommand
            .Take(1)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => CloseSettings());

        // Saving first moves the window back to the main host with a "saving" view. It then awaits
        // an empty Render-priority dispatcher call so that view is drawn before the save and
        // reinitialisation run in the background. CloseSettings then runs on the main thread.
        _settingsNavigationHostViewModel.SettingsNavigationViewModel.SaveSettingsCommand
            .Take(1)
            .SelectMany(_ => Observable.FromAsync(async () =>
            {
                _mainNavigationHostViewModel.ContentViewModel =
                    new StartupLoadingViewModel { Message = _translationSource["SavingSettings"] };
                ContentViewModel = _mainNavigationHostViewModel;
                await Dispatcher.UIThread.InvokeAsync(() => {},
                    DispatcherPriority.Render);
                await Task.Run(SaveSettingsAndReinitialiseVms);
            }))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>  CloseSettings());
        // Switched last, so the cancel and save subscriptions exist before the user can press
        // either button.
        ContentViewModel = _settingsNavigationHostViewModel;
    }

    /// <summary>
    /// Clearing the field here also tells HandleSettingsImportCompletedAsync that settings are no
    /// longer open.
    /// </summary>
    private void CloseSettings()
    {
        _mainNavigationHostViewModel.ContentViewModel = _mainNavigationHostViewModel.MainNavigationViewModel;
        ContentViewModel = _mainNavigationHostViewModel;
        _settingsNavigationHostViewModel = null;
    }
    
    private async Task SaveSettingsAndReinitialiseVms()
    {
        // The null-forgiving operator relies on the field still being set. CloseSettings runs only
        // after this task completes.
        await _settingsNavigationHostViewModel!.SettingsNavigationViewModel.SaveSettingsAsync();
        await ReinitialiseMainViewModelsAfterSettingsChangeAsync();
    }

    /// <summary>
    /// Reloads the five page view models one after another, in this order, so they pick up the
    /// saved settings.
    /// </summary>
    private async Task ReinitialiseMainViewModelsAfterSettingsChangeAsync()
    {
        await _mainNavigationHostViewModel.MainNavigationViewModel.EditingViewModel.InitialiseAsync();
        await _mainNavigationHostViewModel.MainNavigationViewModel.PrintingViewModel.InitialiseAsync();
        await _mainNavigationHostViewModel.MainNavigationViewModel.FileNamingViewModel.InitialiseAsync();
        await _mainNavigationHostViewModel.MainNavigationViewModel.PaginationViewModel.InitialiseAsync();
        await _mainNavigationHostViewModel.MainNavigationViewModel.TacetViewModel.InitialiseAsync();
    }
    
    /// <summary>
    /// Follows the settings flow, but the account host has only a close command and no save step.
    /// </summary>
    private async Task OpenAccountsAsync(string? input)
    {
        _mainNavigationHostViewModel.ContentViewModel = new StartupLoadingViewModel();
        _accountNavigationHostViewModel = _serviceProvider.GetRequiredService<AccountNavigationHostViewModel>();
        _accountNavigationHostViewModel.AccountNavigationViewModel.SetSelectedTab(input);
        
        await Task.Run(_accountNavigationHostViewModel.AccountNavigationViewModel.InitialiseAsync);
        
        _accountNavigationHostViewModel.AccountNavigationViewModel.CloseCommand
            .Take(1)
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ =>
            {
                _mainNavigationHostViewModel.ContentViewModel = _mainNavigationHostViewModel.MainNavigationViewModel;
                ContentViewModel = _mainNavigationHostViewModel;
                _accountNavigationHostViewModel = null;
            });

        ContentViewModel = _accountNavigationHostViewModel;
    }

    /// <summary>
    /// Required by IScreen but never assigned here. Views are switched through ContentViewModel
    /// instead of routing.
    /// </summary>
    public RoutingState Router { get; } = null!;
    
    public ICommand OpenLinkCommand { get; }
    
    /// <summary>
    /// A failed open throws nothing. The link is put into a localised message, and the notifier
    /// shows it as an error.
    /// </summary>
    public async Task OpenLink(string link)
    {
        bool success = LinkHelper.TryOpenLink(link);
        if (!success)
        {
            Exception ex = new Exception(_translationSource.GetString("UnableToOpenLink", link));
            await Notifier.NotifyGenericErrors(_translationSource, ex);
        }
    }
    public ICommand SendDiagnosticsCommand { get; }

    /// <summary>
    /// Shows the diagnostics form and stops unless Send is chosen. It then saves the form and
    /// collects the log, print-diagnostics, crash-log and database paths, and runs the upload
    /// inside a loading dialog.
    /// </summary>
    public async Task SendDiagnostics()
    {
        var sdvm = _serviceProvider.GetRequiredService<SendDiagnosticsDialogViewModel>();

        await sdvm.InitialiseAsync();

        var view = new SendDiagnosticsDialogView
        {
            DataContext = sdvm
        };

        var dialogParams = new ContentDialogParamsModel<SendDiagnosticsDialogView>(
            translationSource: _translationSource,
            content: view,
            title: _translationSource["SendDiagnosticsToSupport"],
            primaryButtonText: _translationSource["Send"],
            secondaryButtonText: _translationSource["Cancel"],
            defaultButton: FluentAvalonia.UI.Controls.ContentDialogButton.Primary);
        
        var result = await Interactions.Interactions.ShowSendDiagnosticsDialog.Handle(dialogParams);
        
        // Only the Send button continues. Closing or cancelling the dialog saves and sends nothing.
        if (result != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
            return;
        
        // The form contents are persisted before any files are gathered, and sdvm.Model is passed
        // to the upload later.
        await sdvm.SaveAsync();

        // Each pattern is searched in the logs folder with a limit of 7 passed to GetLatestFiles.
        var logFiles = DiagnosticsService.GetLatestFiles(Paths.LogsFolder, "logs*.txt", 7).ToList();
        var printDiagnosticFiles =
            DiagnosticsService.GetLatestFiles(Paths.LogsFolder, "print-diagnostics*.jsonl", 7);

        var crashLogsPath = Paths.CrashLog;
        var databasePath = Paths.Database;

        // Only the delegate is built here. The upload itself runs when the loading dialog invokes
        // ActionAsync.
        Func<Task<ServiceResult<string>>> action =
            () => _diagnosticsService.SendDiagnosticsAsync(logFiles, printDiagnosticFiles, crashLogsPath,
                databasePath, sdvm.Model);
        
        // Flushes NLog so entries still buffered are written to the log files before they are read
        // for upload.
        LogManager.Flush();
        var viewModel = new LoadingDialogContentViewModel(_translationSource)
            { ActionAsync = action, Message = _translationSource["SendingDiagnosticsToSupport"] };

        var loadingDialogParams = new LoadingDialogParamsModel(_translationSource, viewModel, _translationSource["Sending"]);

        await Interactions.Interactions.ShowLoadingDialog.Handle(loadingDialogParams);
    }

    public ICommand SignOutCommand { get; }

    private async Task SignOutAsync()
    {
        // The "signing out" view replaces the main host's content, and the empty Render-priority
        // dispatcher call below lets it appear before the sign-out call starts.
        _mainNavigationHostViewModel.ContentViewModel = new StartupLoadingViewModel{ Message = _translationSource["SigningOut"]};
        
        await Dispatcher.UIThread.InvokeAsync(() => {},
            DispatcherPriority.Render);
        
        var result = await _userSessionManager.SignOutAsync();

        // On failure the navigation view comes back and the errors are reported. ContentViewModel
        // is left unchanged.
        if (result.IsFailure)
        {
            _mainNavigationHostViewModel.ContentViewModel = _mainNavigationHostViewModel.MainNavigationViewModel;
            await Notifier.NotifyGenericErrors(_translationSource, result.Errors);
            return;
        }
        
        // On success the home view is shown, and the window is forced back to the main host even
        // if settings or accounts were showing.
        _mainNavigationHostViewModel.ContentViewModel = _mainNavigationHostViewModel.HomeViewModel;
        ContentViewModel = _mainNavigationHostViewModel;

    }

    /// <summary>
    /// An import only matters while settings are open. Otherwise the message is ignored.
    /// </summary>
    private async Task HandleSettingsImportCompletedAsync()
    {
        if (_settingsNavigationHostViewModel is null)
            return;

        _mainNavigationHostViewModel.ContentViewModel = new StartupLoadingViewModel{ Message = _translationSource["Loading"]};
        ContentViewModel = _mainNavigationHostViewModel;
        await Dispatcher.UIThread.InvokeAsync(() => { },
            DispatcherPriority.Render);
        // Runs the same reload as a normal save, but on a background thread with no settings save,
        // and then closes settings.
        await Task.Run(ReinitialiseMainViewModelsAfterSettingsChangeAsync);

        CloseSettings();
    }
}
