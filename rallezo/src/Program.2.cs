/*
 * Entry point that wires Velopack install hooks, Sentry crash reporting and Avalonia, then drives
 * startup through a splash window. Main runs the Velopack hooks for non-packaged installs, starts
 * Sentry for the whole run, builds the Avalonia app and hands it to AppMain. AppMain keeps the UI
 * loop running until the main window closes. Its StartAsync shows the splash, may check for
 * updates, migrates the database and preloads fonts, then swaps the splash for the main window.
 * Exceptions that reach Main are written to the crash log and sent to Sentry, and the PDF worker
 * pool and NLog are shut down on every exit.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using rallezo.Lang;
using rallezo.Services.Helpers;
using rallezo.Services.Pdf;
using rallezo.Services.TextAndNumbering;
using rallezo.Services.Windows.CrossPlatform;
using rallezo.ViewModels;
using rallezo.Views;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.FontAwesome;
using Projektanker.Icons.Avalonia.MaterialDesign;
using Sentry;
using Velopack;

namespace rallezo;

class Program
{
    /// <summary>
    /// Passed to SentrySdk.Init in Main. The release is the application version, and the installer
    /// tag is chosen from IsPackagedWindowsApp so events can be told apart by install type.
    /// </summary>
    public static Action<SentryOptions> SentryOptions = (SentryOptions options) =>
    {
        options.Dsn = "<SENTRY_DSN>";
        options.Debug = false;
        options.AutoSessionTracking = true;
        options.SendDefaultPii = false;
        options.DefaultTags.Add("process", "rallezo.exe");
        options.Release = ApplicationVersionHelper.GetVersionNumber().ToString();
        if (new WindowsCrossPlatformService().IsPackagedWindowsApp())
        {
            options.DefaultTags.Add("installer", "velopack");
        }
        else
        {
            options.DefaultTags.Add("installer", "msix");
        }
    };

    /// <summary>
    /// Run lets Velopack handle its install and uninstall hook invocations. The uninstall callback
    /// deletes the whole application folder recursively, including database, logs and license
    /// files. Reading Paths.ApplicationFolder first creates the folder if it is missing, so Delete
    /// always has a folder to remove.
    /// </summary>
    private static void BuildVelopackWindows()
    {
        VelopackApp.Build()
            .OnBeforeUninstallFastCallback((v) =>
            {
                var directory = new DirectoryInfo(Paths.ApplicationFolder);
                directory.Delete(true);
            })
            .OnFirstRun((v) =>
            {
            })
            .Run();

    }

    /// <summary>
    /// Returns early when the app was not installed through Velopack. Any failure while checking,
    /// downloading or applying is logged, and startup continues on the current version.
    /// </summary>
    static async Task UpdateVelopack(SplashWindowViewModel splashWindowViewModel, TranslationSource translationSource, Microsoft.Extensions.Logging.ILogger<Program> logger)
    {
        try
        {
            var mgr = new UpdateManager("https://storage.updates.example/releases");
            if (!mgr.IsInstalled)
            {
                return;
            }

            splashWindowViewModel.StartupProgressText = translationSource["CheckingForUpdates"];
            // The one-millisecond delay yields so the splash can repaint the new status text
            // before the next long step. The same pattern follows every status change below.
            await Task.Delay(1);
            var newVersion = await mgr.CheckForUpdatesAsync();
            if (newVersion == null)
            {
                return; // no update available
            }

            splashWindowViewModel.StartupProgressText = translationSource["DownloadingNewVersion"];
            await Task.Delay(1);
            await mgr.DownloadUpdatesAsync(newVersion);

            // install updates and restart
            splashWindowViewModel.StartupProgressText = translationSource["InstallingUpdates"];
            await Task.Delay(1);
            // Applies the downloaded version and restarts the app into it.
            mgr.ApplyUpdatesAndRestart(newVersion);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to download velopack updates on startup");
        }
    }

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        if (!new WindowsCrossPlatformService().IsPackagedWindowsApp())
        {
            BuildVelopackWindows();
        }

        // Disposed when Main returns, after the finally block has run.
        using var sentry = SentrySdk.Init(SentryOptions);
        var avaloniaApp = BuildAvaloniaApp();
        // Sets up the App instance and its desktop lifetime. The UI loop itself only starts in
        // AppMain through app.Run.
        avaloniaApp.SetupWithClassicDesktopLifetime(args);
        try
        {
            if (avaloniaApp.Instance != null)
            {
                AppMain(avaloniaApp.Instance, args);
            }
            else
            {
                // Thrown inside the try so the failure still reaches the crash log and Sentry.
                throw new ArgumentNullException(nameof(avaloniaApp.Instance), "Unable to start the application.");
            }
        }
        catch (Exception e)
        {
            LogException(e);
            SentrySdk.CaptureException(e);
        }
        finally
        {
            // The worker pool is disposed only if the container resolves one that implements
            // IDisposable. NLog is flushed and shut down afterwards so buffered entries are
            // written before the process ends.
            if (avaloniaApp.Instance is App app)
            {
                if (app.Container.GetService<IPdfWorkerPoolService>() is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            NLog.LogManager.Flush();
            NLog.LogManager.Shutdown();
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        // Icon providers are registered globally before the builder is returned, so icons can
        // resolve when the first window is created.
        IconProvider.Current.Register<FontAwesomeIconProvider>()
            .Register<MaterialDesignIconProvider>()
            .Register<IconProviders.CustomIconProvider>()
            .Register<IconProviders.InstrumentIconProvider>();

        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUI()
            .With(new SkiaOptions { MaxGpuResourceSizeBytes = 1024000000 })
            ;
    }

    /// <summary>
    /// StartAsync is started before app.Run and runs only until its first await. Its later steps
    /// continue while app.Run is processing the loop. app.Run blocks until stop is cancelled, which
    /// happens when the main window closes.
    /// </summary>
    private static void AppMain(Application app, string[] args)
    {
        var stop = new CancellationTokenSource();
        StartAsync();

        app.Run(stop.Token);

        async void StartAsync()
        {
            // Under any other lifetime StartAsync does nothing, so no window is shown.
            if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var application = (App)app;

                var translationSource = application.Container.GetRequiredService<TranslationSource>();
                // Translations load first because every splash status text below is looked up
                // through translationSource.
                await translationSource.InitialiseAsync();
                 
                var splashWindowViewModel = application.Container.GetRequiredService<SplashWindowViewModel>();

                splashWindowViewModel.ApplicationVersion = ApplicationVersionHelper.GetFormattedVersionNumber();
                splashWindowViewModel.StartupProgressText = translationSource["Loading"];

                var splashWindow = new SplashWindow
                {
                    DataContext = splashWindowViewModel,
                };
                splashWindow.Show();

                await Task.Delay(1);

                // Points the AppDomain's DataDirectory entry at the application-data root itself,
                // not at ApplicationFolder.
                AppDomain.CurrentDomain.SetData("DataDirectory", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

                if (!new WindowsCrossPlatformService().IsPackagedWindowsApp())
                {
                    var logger = application.Container.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Program>>();

                    await UpdateVelopack(splashWindowViewModel, translationSource, logger);
                }

                // An existing data.db selects UpdatingDatabase and a missing one selects
                // CreatingDatabase. Reading Paths.Database also creates the Databases folder
                // before migration runs.
                splashWindowViewModel.StartupProgressText = File.Exists(Paths.Database) ? translationSource["UpdatingDatabase"] : translationSource["CreatingDatabase"];
                await Task.Delay(1);

                await application.MigrateDatabase(application.Container);

                splashWindowViewModel.StartupProgressText = translationSource["LoadingFonts"];
                await Task.Delay(1);

                var fontService = application.Container.GetRequiredService<IFontService>();
                // Reads Fonts only for its side effect, so the loading cost falls while the splash
                // shows LoadingFonts.
                var _ = fontService.Fonts;

                splashWindowViewModel.StartupProgressText = translationSource["CreatingMainWindow"];
                await Task.Delay(2);

                var mainWindowViewModel = application.Container.GetRequiredService<MainWindowViewModel>();

                var mainWindow = new MainWindow(application.Container)
                {
                    DataContext = mainWindowViewModel,
                    TransparencyLevelHint = [WindowTransparencyLevel.Mica]
                };

                desktop.MainWindow = mainWindow;
                // Cancelling stop ends app.Run, so closing the main window returns control to
                // Main's finally block.
                desktop.MainWindow.Closed += (_, __) => stop.Cancel();
                mainWindow.Show();

                desktop.MainWindow.Activate();
                // The main window is shown and activated before the splash closes, so a window
                // stays visible throughout startup.
                splashWindow.Close();

                await Task.Delay(1);

                // View-model initialization runs only after the main window is on screen.
                await mainWindowViewModel.Initialize();
            }
        }
    }



    /// <summary>
    /// The StreamWriter overwrites crash-log.txt, so the file holds only the most recent exception.
    /// Reading CrashLog creates the Logs folder first.
    /// </summary>
    private static void LogException(Exception e)
    {
        using (var sw = new StreamWriter(Paths.CrashLog))
        {
            sw.WriteLine($"Message: {e.Message}");
            sw.WriteLine($"StackTrace: {e.StackTrace}");
            sw.WriteLine($"Source: {e.Source}");
            sw.WriteLine($"TargetSite: {e.TargetSite}");
            sw.WriteLine($"HResult: {e.HResult}");
            sw.WriteLine($"Data: {e.Data}");
            sw.WriteLine($"InnerException: {e.InnerException}");
        }
    }
}
