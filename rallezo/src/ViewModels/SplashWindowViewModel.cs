/*
 * Holds the startup splash's text: the app name, a version line, a progress message and, after a
 * failure, an error with a close button. The caller first picks a language with FirstLanguage,
 * then fills the text with SayFirst, updates progress with SayDatabaseStep and, if the database
 * can't start, calls SayDatabaseFailed. Each of these reads resource strings for the given culture
 * directly and falls back to English literals when a key is missing. Closing is signalled through
 * a task that RequestClose or CloseCommand completes and CloseRequested exposes for awaiting.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Threading.Tasks;
using rallezo.Lang;
using rallezo.Services.Helpers;
using ReactiveUI;

namespace rallezo.ViewModels;

public class SplashWindowViewModel : ViewModelBase
{
    /// <summary>
    /// The key of the localised string shown when the database can't be created.
    /// </summary>
    public const string DatabaseCouldNotStart = nameof(DatabaseCouldNotStart);

    /// <summary>Why startup failed, or null while it is still in progress.</summary>
    private string? _failure;
    private string _startupProgressText;
    private string _appName;
    private string _applicationVersion;
    private string _closeText = "Close";

    /// <summary>
    /// Completed when the splash-window should close.
    /// </summary>
    private readonly TaskCompletionSource _closeRequested =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public SplashWindowViewModel()
    {
        _startupProgressText = "Loading...";
        _applicationVersion = "VERSION 0.0";
        _appName = "Orchestra Librarian's Toolkit";

        CloseCommand = ReactiveCommand.Create(RequestClose);
    }

    /// <summary>
    /// Builds the version line through the translation source, which is usable once localisation is
    /// configured. It fills the "SplashVersion" format with the short version number and
    /// upper-cases the result in the current culture.
    /// </summary>
    public static string VersionText(TranslationSource translationSource,
                                     Version? version)
    {
        return translationSource.GetStringWithLiteralArguments(
            "SplashVersion",
            ApplicationVersionHelper.GetShortVersionNumber(version)).ToUpper(translationSource.CurrentCulture);
    }

    /// <summary>
    /// Chooses the text's first language from the operating-system culture.
    /// The text is rendered before dependency injection has a configured localisation
    /// service, so the app picks one language it supports, or English otherwise.
    /// </summary>
    public static CultureInfo FirstLanguage(CultureInfo system)
    {
        // Matches on the two-letter language alone, so a regional culture such as fr-CA is
        // returned unchanged, while an unsupported one such as de-DE falls back to the neutral
        // English culture.
        return system.TwoLetterISOLanguageName switch
        {
            "fr" or "pl" or "sv" => system,
            _ => CultureInfo.GetCultureInfo("en")
        };
    }

    /// <summary>
    /// Fills the text through <see cref="Lang.Resources"/> until the localisation
    /// service is available -- the strings exist then, but services read them through DI.
    /// </summary>
    public void SayFirst(CultureInfo language, Version? version)
    {
        // If the key has no resource, this literal format still takes the version as its only
        // argument.
        var version_text = Resources.ResourceManager.GetString("SplashVersion", language)
                           ?? "Version {0}";
        ApplicationVersion = string.Format(language, version_text,
            ApplicationVersionHelper.GetShortVersionNumber(version)).ToUpper(language);
        StartupProgressText = Resources.ResourceManager.GetString("Loading", language) ?? "Loading...";
    }

    /// <summary>Says what the database step is doing.</summary>
    public void SayDatabaseStep(CultureInfo language,
                                bool databaseExisted,
                                bool hasPendingMigrations)
    {
        // A missing database always reports creation, whatever the migration flag says. An
        // existing database with pending migrations reports an update, and otherwise the plain
        // loading message is shown.
        var status_code = !databaseExisted
            ? "CreatingDatabase"
            : hasPendingMigrations
                ? "UpdatingDatabase"
                : "Loading";
        // If the chosen key has no resource, the previous progress text stays on screen instead of
        // being blanked.
        StartupProgressText = Resources.ResourceManager.GetString(status_code, language) ?? StartupProgressText;
    }

    /// <summary>
    /// Tells the user the database couldn't start, and lets them close the app.
    /// </summary>
    public void SayDatabaseFailed(CultureInfo language)
    {
        CloseText = Resources.ResourceManager.GetString("Close", language) ?? "Close";
        Failure = Resources.ResourceManager.GetString(DatabaseCouldNotStart, language)
                  ?? "Orchestra Librarian's Toolkit couldn't set up its database, so it needs to close.";
    }

    public string? Failure
    {
        get => _failure;
        private set
        {
            // HasFailed is derived from Failure and has no setter of its own, so its change is
            // raised by hand after every assignment.
            this.RaiseAndSetIfChanged(ref _failure, value);
            this.RaisePropertyChanged(nameof(HasFailed));
        }
    }

    public bool HasFailed => Failure is not null;

    public string CloseText
    {
        get => _closeText;
        private set => this.RaiseAndSetIfChanged(ref _closeText, value);
    }

    public Task CloseRequested => _closeRequested.Task;

    public void RequestClose()
    {
        // TrySetResult makes repeated close requests harmless: only the first completes the task,
        // and later ones return false instead of throwing.
        _closeRequested.TrySetResult();
    }

    public ReactiveCommand<Unit, Unit> CloseCommand { get; }

    public string StartupProgressText
    {
        get => _startupProgressText;
        set => this.RaiseAndSetIfChanged(ref _startupProgressText, value);
    }

    public string AppName
    {
        get => _appName;
        set => this.RaiseAndSetIfChanged(ref _appName, value);
    }

    public string ApplicationVersion
    {
        get => _applicationVersion;
        set => this.RaiseAndSetIfChanged(ref _applicationVersion, value);
    }
}
