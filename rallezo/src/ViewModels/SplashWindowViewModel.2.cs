/*
 * Holds the three texts a splash window shows during startup, and each setter raises a ReactiveUI
 * change notification so that bound text updates.
 */
using ReactiveUI;

namespace rallezo.ViewModels;

public class SplashWindowViewModel : ViewModelBase
{
    private string _startupProgressText;
    private string _appName;
    private string _applicationVersion;

    /// <summary>
    /// These defaults are shown until the properties are set.
    /// </summary>
    public SplashWindowViewModel()
    {
        _startupProgressText = "Loading...";
        _applicationVersion = "Version 0.0.0.0";
        _appName = "Orchestral Librarian's Toolkit";
    }

    public string StartupProgressText
    {
        get => _startupProgressText;
        // RaiseAndSetIfChanged sends no notification when the new string equals the current one.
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
