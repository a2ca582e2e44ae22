/*
 * Starts the desktop app. Main sets up proxy credentials, Velopack, AppKit and Sentry, then builds
 * the Avalonia app with ReactiveUI over Microsoft DI. It captures the container ReactiveUI creates
 * and hands it to App. AppMain then installs the global error handler, starts an async startup
 * sequence and blocks in the UI loop. That sequence warms the EF model, PDF workers and fonts
 * while a splash window shows. It then migrates the database, loads the preference stores, may
 * install an update and restart, shows the main window in place of the splash and runs its
 * sign-in and licence routing. Failures are written to the crash log and sent to Sentry, and the
 * container and NLog are shut down when Main returns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using FluentAvalonia.Styling;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using NuGet.Versioning;
using rallezo.Domain;
using rallezo.DI;
using rallezo.Infrastructure.Helpers;
using rallezo.IconProviders;
using rallezo.Lang;
using rallezo.ViewModels;
using rallezo.Utilities;
using rallezo.Services.Helpers;
using rallezo.Services.Network;
using rallezo.Services.Pdf;
using rallezo.Services.Settings.Models;
using rallezo.Services.TextAndNumbering;
using rallezo.Views;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.FontAwesome;
using Projektanker.Icons.Avalonia.MaterialDesign;
using ReactiveUI;
using ReactiveUI.Avalonia;
using ReactiveUI.Avalonia.Splat;
using Sentry;
using rallezo.Services.Mac.CrossPlatform;
using rallezo.Services.Settings;
using Velopack;
using Microsoft.Extensions.Options;

namespace rallezo;

internal class Program
{
    /// <summary>
    /// Passed to SentrySdk.Init in Main. The release tag comes from the application's version
    /// number, and default personal data is not sent.
    /// </summary>
    public static Action<SentryOptions> SentryOptions = (options) =>
    {
        options.Dsn = "https://PUBLIC_KEY@o0.ingest.sentry.example/0";
        options.Debug = false;
        options.AutoSessionTracking = true;
        options.SendDefaultPii = false;
        options.DefaultTags.Add("process","rallezo.exe");
        options.Release = ApplicationVersionHelper.GetVersionNumber().ToString();
        options.DefaultTags.Add("installer","velopack");
    };

    /// <summary>
    /// The application-wide Microsoft DI service provider, handed over by
    /// ReactiveUI once it has built the Microsoft dependency resolver.
    /// </summary>
    internal static IServiceProvider? ServiceProvider { get; private set; }


    /// <summary>
    /// On a Mac, the app must be set up to handle Velopack events to avoid recurring warnings on launch.
    /// </summary>
    private static void BuildVelopackMac()
    {
        // Called near the top of Main, before any window or update work starts.
        VelopackApp.Build().OnFirstRun(_ => { }).Run();
    }

    /// <summary>
    /// Returns without doing anything when the app is not a Velopack install or no newer release
    /// exists. Before each slow network step, a status text is set and the splash gets a frame to
    /// draw. Once an update downloads, ApplyUpdatesAndRestart ends this process, so startup does
    /// not continue. Any failure is logged, and startup goes on with the current version.
    /// </summary>
    private static async Task UpdateVelopack(SplashWindowViewModel splashWindowViewModel, Func<string,string> say, ILogger<Program> logger, Func<Task> shown)
    {
        const string updateServerUrl = "https://storage.vendor-app.example/releases";

        try
        {
            var mgr = new UpdateManager(updateServerUrl);

            if (!mgr.IsInstalled) return;

            splashWindowViewModel.StartupProgressText = say("CheckingForUpdates");

            // Allow the splash window to draw before the network operation.
            await shown();

            UpdateInfo? newVersion = await mgr.CheckForUpdatesAsync();
            if (newVersion is null) return;

            splashWindowViewModel.StartupProgressText = say("DownloadingNewVersion");
            await shown();
            await mgr.DownloadUpdatesAsync(newVersion);

            splashWindowViewModel.StartupProgressText = say("InstallingUpdates");
            await shown();
            mgr.ApplyUpdatesAndRestart(newVersion);
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to download Velopack updates on startup.");
        }
    }


    [STAThread]
    public static void Main(string[] args)
    {
        // Proxy credentials are set before anything makes a network call, including Sentry reports
        // and the update check.
        ProxySetup.UseDefaultCredentials();
        BuildVelopackMac();

        MacCrossPlatformService.InsitialiseAppKit();

        // Initialising Sentry error tracking
        using var _ = SentrySdk.Init(SentryOptions);

        try
        {
            // Runs before the Avalonia app and its container are built.
            RegisterServices.Initialise(args);

            var avaloniaApp = BuildAvaloniaApp();
            // Sets up the app and its lifetime without entering the UI loop. The ReactiveUI
            // callback in BuildAvaloniaApp fills ServiceProvider during this call.
            avaloniaApp.SetupWithClassicDesktopLifetime(args);

            if (avaloniaApp.Instance is not App app)
            {
                throw new InvalidOperationException("Unable to create the Avalonia application instance.");
            }

            // ReactiveUI has already created the Microsoft DI service provider.
            // Give the app that same container for Current.Container.
            var serviceProvider = ServiceProvider
                                  ?? throw new InvalidOperationException("The Microsoft DI service provider was not created.");
            app.SetServiceProvider(serviceProvider);

            AppMain(app, args);
        }
        catch (Exception systemException)
        {
            // Only failures on this thread land here. Errors after RunAppLifecycle's first await
            // are caught inside it.
            LogException(systemException);
            SentrySdk.CaptureException(systemException);
        }
        finally
        {
            // The container is disposed through Splat, which installed it.
            SplatShutdown.DisposeContainer(ServiceProvider);
            ServiceProvider = null;

            // Flushed before shutdown so buffered log entries reach their targets before the
            // process ends.
            LogManager.Flush();
            LogManager.Shutdown();
        }
    }

    /// <summary>
    /// Avalonia configuration for the desktop entry point. Font icon providers
    /// are registered globally and ReactiveUI resolves through Microsoft DI.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        // Registered before the app is configured, so icon controls can resolve any of these four
        // icon sets.
        IconProvider.Current
            .Register<FontAwesomeIconProvider>()
            .Register<MaterialDesignIconProvider>()
            .Register<CustomIconProvider>()
            .Register<InstrumentIconProvider>();

        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .UseReactiveUIWithMicrosoftDependencyResolver(
                RegisterServices.Register,
                serviceProvider =>
                {
                    // Stored for Main, which hands this same instance to App and disposes it at
                    // exit. A null provider stops startup.
                    ServiceProvider = serviceProvider
                                      ?? throw new InvalidOperationException(
                                          "ReactiveUI did not create the Microsoft DI service provider.");
                },
                builder =>
                {
                    // Exceptions raised inside ReactiveUI pipelines are routed to
                    // GlobalErrorHandler.ReactiveUIErrors.
                    builder.WithExceptionHandler(GlobalErrorHandler.ReactiveUIErrors);
                })
            .With(new SkiaOptions
            {
                MaxGpuResourceSizeBytes = 1024000000
            })
            .With(CjkFontFallbacks.Options());
    }

    /// <summary>
    /// The desktop run path. Starts the startup work and then pumps the UI loop
    /// until the stop token is cancelled.
    /// </summary>
    private static void AppMain(App app, string[] args)
    {
        // Cancelled when the main window closes, which ends the UI loop below.
        var stop = new CancellationTokenSource();

        // Errors that nothing else handled are logged and told to the user until the app exits.
        using var errorHandler = app.Container.GetRequiredService<GlobalErrorHandler>().Install();

        // Runs synchronously up to its first incomplete await, which comes after the splash is
        // shown, and then returns. The rest of startup continues while app.Run pumps the loop.
        RunAppLifecycle();

        // Run pumps the Avalonia UI loop and blocks until the app shuts
        // down. Anything after this line runs after the app has exited.
        app.Run(stop.Token);
        return;

        // Declared async void so it can start from this synchronous method. No exception can reach
        // a caller, so everything must be caught inside.
        async void RunAppLifecycle()
        {
            try
            {
                await StartAsync(app, stop);
            }
            catch (Exception ex)
            {
                // Startup failures after the first await are recorded here, and the stop token is
                // cancelled so the UI loop ends.
                LogException(ex);
                SentrySdk.CaptureException(ex);
                stop.Cancel();
            }
        }
    }

    /// <summary>
    /// The startup sequence, from the splash to the main window and its sign-in and licence
    /// routing. The main window it returns is the lifetime's main window; closing it cancels
    /// <paramref name="stop"/>.
    /// </summary>
    internal static async Task<MainWindow> StartAsync(App app, CancellationTokenSource stop)
    {
        // Optimise EF queries by pre-building the model.
        var modelPrebuild = Task.Run(() =>
        {
            // Reading Model makes EF Core build the model now, and later contexts of the
            // same type reuse the cached model instead of building it on first query.
            using (var dbContext = app.Container.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContext())
                _ = dbContext.Model;
        });

        // Prebuild the background PDF renderer workers now, while the
        // splash screen is on display, so that the delay does not land on
        // the main window's first paint.
        var pdfWorkerPool = Task.Run(() => app.Container.GetRequiredService<IPdfWorkerPoolService>());

        // These stores and the language read what the migration writes, so they load only once it is
        // done (StartupSteps), and on this thread, since they apply what they read to the
        // application.
        var themeSwitcher = app.Container.GetRequiredService<ThemeSwitcher>();
        var thumbnailPreferences = app.Container.GetRequiredService<ThumbnailPreferences>();
        var rulerPreferences = app.Container.GetRequiredService<RulerPreferences>();
        var translationSource = app.Container.GetRequiredService<TranslationSource>();

        var splashWindowViewModel = app.Container.GetRequiredService<SplashWindowViewModel>();

        var splash = app.Container.GetRequiredService<SplashWindow>();
        splash.DataContext = splashWindowViewModel;

        // The splash runs before Avalonia has loaded any translations,
        // so its text must come from the resource managers directly.
        var firstLanguage = SplashWindowViewModel.FirstLanguage(CultureInfo.CurrentUICulture);
        // A missing key shows the key itself instead of null.
        var say = (string key) => Resources.ResourceManager.GetString(key, firstLanguage) ?? key;
        splashWindowViewModel.SayFirst(firstLanguage, ApplicationVersionHelper.GetVersionNumber());

        splash.Show();

        var fontService = app.Container.GetRequiredService<IFontService>();
        // Reading Fonts on the thread pool keeps any work in that getter off the UI thread
        // while the splash is up.
        await Task.Run(() => fontService.Fonts);

        // The prebuilt model is awaited first and the database is migrated next. Only then
        // may an update restart the app, so a restart never interrupts migration.
        await modelPrebuild;
        try
        {
            splashWindowViewModel.SayDatabaseStep(firstLanguage, File.Exists(Paths.Database),
                await app.Container.GetRequiredService<DatabaseStartupService>().HasPendingMigrationsAsync());
            await StartupSteps.MigrateThenReadAsync(app.MigrateDatabaseAsync,
                [themeSwitcher.InitialiseAsync, thumbnailPreferences.InitialiseAsync, rulerPreferences.InitialiseAsync,
                 translationSource.InitialiseAsync]);
        }
        catch
        {
            // The splash tells the user the database couldn't start; the app closes when they close it.
            splashWindowViewModel.SayDatabaseFailed(firstLanguage);
            await splashWindowViewModel.CloseRequested;
            stop.Cancel();
            throw;
        }

        // Check for a Velopack update (only when running a Velopack install).
        var logger = app.Container.GetRequiredService<ILogger<Program>>();
        await UpdateVelopack(splashWindowViewModel,say,logger,() => SplashShownAsync(splash));

        LogProxy(app);

        var pool = await pdfWorkerPool;

        var mainWindowViewModel = app.Container.GetRequiredService<MainWindowViewModel>();
        var mainWindow = new MainWindow(app.Container)
        {
            DataContext = mainWindowViewModel,
        };

        if (app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = mainWindow;
        }

        // Avalonia's framework-initialization step runs once the lifetime has its main window.
        app.CompleteFrameworkInitialization();

        // The stop token is tied to the main window, whose Closed event then ends app.Run.
        mainWindow.Closed += (_, _) => stop.Cancel();
        mainWindow.Show();
        mainWindow.Activate();

        // From here on, a pool that gives up its workers is told, and the app closes.
        new PdfWorkersGaveUpHandler(pool, app.Container.GetRequiredService<TranslationSource>(),
            app.Container.GetRequiredService<ILogger<PdfWorkersGaveUpHandler>>(), mainWindow.Close).Install();

        // The splash closes only after the main window is shown.
        splash.Close();

        // Sign-in and licence routing run once the window is visible.
        await mainWindowViewModel.Initialize();

        return mainWindow;
    }

    // Wait for the splash to actually be drawn before a multi-second startup
    // begins, rather than guessing with a fixed delay. A display refresh
    // typically happens well inside the bound; the bound keeps a window
    // that is never drawn from stalling startup.
    private static Task SplashShownAsync(SplashWindow splash)
    {
        // RunContinuationsAsynchronously keeps the awaiting code's
        // continuation off this render-frame callback thread.
        var drawn = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Two nested frame requests: the outer callback fires for the next frame and the inner one
        // for the frame after it, so by then the splash has been rendered at least once.
        splash.RequestAnimationFrame(_ => splash.RequestAnimationFrame(_ => drawn.TrySetResult()));
        // Completes on the draw signal or after 250 ms, whichever comes first. Which task won is
        // not inspected.
        return Task.WhenAny(drawn.Task, Task.Delay(250));
    }

    private static void LogProxy(App app)
    {
        var logger = app.Container.GetRequiredService<ILogger<Program>>();
        var settings = app.Container.GetRequiredService<IOptions<AppSettings>>().Value;

        // Checks a fixed sign-in endpoint and the configured API base URL. A destination with no
        // proxy logs nothing.
        foreach (var destination in new[] { "https://login.microsoftonline.com/common", settings.ApiBaseUrl })
        {
            try
            {
                if (ProxySetup.ProxyFor(new Uri(destination)) is { } proxy)
                {
                    logger.LogInformation("Calls to {Destination} go through the proxy {Proxy}",
                                          new Uri(destination).Host, proxy);
                }
            }
            catch (Exception e)
            {
                // A malformed ApiBaseUrl throws in the Uri constructor and is only logged here, so
                // proxy logging never stops startup.
                logger.LogWarning(e, "Couldn't find the proxy for {Destination}", destination);
            }
        }
    }

    private static void LogException(Exception exception)
    {
        // The StreamWriter path constructor overwrites an existing file, so the crash log holds
        // only the latest failure.
        using var writer = new StreamWriter(Paths.CrashLog);
        writer.WriteLine($"Message: {exception.Message}");
        writer.WriteLine($"StackTrace: {exception.StackTrace}");
        writer.WriteLine($"Source: {exception.Source}");
        writer.WriteLine($"TargetSite: {exception.TargetSite}");
        writer.WriteLine($"HResult: {exception.HResult}");
        writer.WriteLine($"Data: {exception.Data}");
        // InnerException is written through its ToString, which includes its own message and stack
        // trace.
        writer.WriteLine($"InnerException: {exception.InnerException}");
    }
}
