/*
 * Boots the Avalonia application. It builds a generic host whose configuration comes from JSON
 * files and prefixed environment variables, registers the app's services, view models and views
 * with Microsoft DI, and sends logging to NLog and Sentry. Splat and ReactiveUI are pointed at
 * that container twice: first at the IServiceCollection while services are being registered, then
 * at the built provider, so view location and ReactiveUI services resolve from Container.
 * Container stays null until OnFrameworkInitializationCompleted builds the host, and the static
 * GetService helpers and the factory lambdas that read Container depend on it being set first.
 * MigrateDatabase brings the SQLite schema up to date and then runs the paper migration and
 * seeding, while ConfigureNLog sets the file targets and rules that the NLog provider writes
 * through.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using FluentAvalonia.Styling;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NLog;
using NLog.Extensions.Logging;
using NLog.Layouts;
using ReactiveUI;
using Refit;
using Sentry.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using rallezo.Context;
using rallezo.Context.Canvas;
using rallezo.Domain;
using rallezo.Infrastructure.Helpers;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.BillingManagement;
using rallezo.Services.Canvas;
using rallezo.Services.CropAndRotate;
using rallezo.Services.CrossPlatform;
using rallezo.Services.Diagnostics;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.Integrations;
using rallezo.Services.License;
using rallezo.Services.Metadata;
using rallezo.Services.Network;
using rallezo.Services.Pdf;
using rallezo.Services.Printing;
using rallezo.Services.Printing.PrintControllers;
using rallezo.Services.Printing.PrintQueues;
using rallezo.Services.Printing.PrintRouters;
using rallezo.Services.QuickInstrumentations;
using rallezo.Services.Settings;
using rallezo.Services.Settings.Models;
using rallezo.Services.SettingsExchange;
using rallezo.Services.SettingsExchange.Importing;
using rallezo.Services.Subscription;
using rallezo.Services.TextAndNumbering;
using rallezo.Services.User;
using rallezo.Services.UserDevices;
using rallezo.Services.Windows.CrossPlatform;
using rallezo.Services.Windows.Licensing;
using rallezo.Services.Windows.Printing;
using rallezo.Services.Windows.Subscription;
using rallezo.ViewModels;
using rallezo.ViewModels.Account;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Home;
using rallezo.ViewModels.Navigation;
using rallezo.ViewModels.Pages;
using rallezo.ViewModels.Pagination;
using rallezo.ViewModels.Pagination.PageSpreads;
using rallezo.ViewModels.Settings;
using rallezo.ViewModels.Settings.File;
using rallezo.ViewModels.Settings.Instrument;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.Integrations;
using rallezo.ViewModels.Settings.PageTemplate;
using rallezo.ViewModels.Settings.Printer;
using rallezo.ViewModels.Settings.Section;
using rallezo.ViewModels.Settings.Transfer;
using rallezo.ViewModels.Splitting;
using rallezo.ViewModels.Tacet;
using rallezo.Views;
using rallezo.Views.Dialogs;
using rallezo.Views.Editor;
using rallezo.Views.Editor.CanvasObjects;
using rallezo.Views.Editor.Properties;
using rallezo.Views.FileNaming;
using rallezo.Views.Pagination;
using rallezo.Views.Pagination.PageSpreads;
using rallezo.Views.Settings;
using rallezo.Views.Settings.File;
using rallezo.Views.Settings.Instrument;
using rallezo.Views.Settings.Instrumentation;
using rallezo.Views.Settings.Integrations;
using rallezo.Views.Settings.PageTemplate;
using rallezo.Views.Settings.Printer;
using rallezo.Views.Settings.Section;
using rallezo.Views.Settings.Transfer;
using rallezo.Views.Splitting;
using rallezo.Views.Tacet;

namespace rallezo;

/// <summary>
/// Avalonia application root that owns the DI host. Container is the built provider that the static
/// GetService helpers and several registration factories read.
/// </summary>
public class App : Application
{
    /// <summary>
    /// Assigned once in OnFrameworkInitializationCompleted from AppHost.Services and null before
    /// that, so reading it earlier throws a NullReferenceException.
    /// </summary>
    public IServiceProvider Container { get; private set; }
    /// <summary>
    /// Host built from the default builder; its Services are the same provider that Container
    /// holds.
    /// </summary>
    public IHost AppHost { get; set; }

    public override void Initialize()
    {
        // Loads the compiled XAML paired with this class into the application object before
        // framework initialisation completes.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Order matters here. Configuration sources are added first so ConfigureServices can bind
    /// AppSettings from ctx.Configuration, and Container is assigned right after Build so later
    /// resolutions, including factory lambdas that read Container, find it set.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // The default builder adds its own configuration sources and logging providers; its
        // logging providers are stripped again in ConfigureLogging below.
        var builder = Host.CreateDefaultBuilder();
             
               builder.ConfigureAppConfiguration((ctx, cfg) =>
                     {
                         // On macOS the process runs from inside the app bundle, so the JSON files
                         // are looked up in the bundle's Resources folder instead of the default
                         // content root.
                         if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                         {
                             // ProcessPath is assumed non-null. If it, or either parent directory,
                             // cannot be determined, GetDirectoryName returns null and startup
                             // stops with InvalidOperationException rather than reading
                             // configuration from the wrong folder.
                             var exeDir = Path.GetDirectoryName(Environment.ProcessPath!)
                                          ?? throw new InvalidOperationException("Cannot determine executable directory.");

                             // .../Contents/MacOS -> .../Contents
                             var contentsDir = Path.GetDirectoryName(exeDir)
                                               ?? throw new InvalidOperationException("Cannot determine executable directory.");

                             // Example: an executable at
                             // /Applications/Some.app/Contents/MacOS/rallezo gives exeDir
                             // .../Contents/MacOS, contentsDir .../Contents and a base path of
                             // .../Contents/Resources.
                             var resourcesDir = Path.Combine(contentsDir, "Resources");
                             cfg.SetBasePath(resourcesDir);
                         }

                         // Order sets precedence: the environment-specific file overrides
                         // appsettings.json, and RALLEZO_-prefixed environment variables override
                         // both. For example, RALLEZO_AppSettings__ApiBaseUrl maps to the
                         // AppSettings:ApiBaseUrl key. Both files are optional, so a missing file
                         // gives no error.
                         cfg
                             .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                             .AddJsonFile($"appsettings.{ctx.HostingEnvironment.EnvironmentName}.json", optional: true, reloadOnChange: true)
                             .AddEnvironmentVariables(prefix: "RALLEZO_");
                     })
                     .ConfigureServices((ctx, services) =>
                     {

                        // initialise Splat
                        Splat.Microsoft.Extensions.DependencyInjection.SplatMicrosoftExtensions.UseMicrosoftDependencyResolver(services);
                        // Splat's mutable locator is now backed by the service collection, so the
                        // Splat and ReactiveUI registrations below land in the same
                        // IServiceCollection as the app's own services.
                        var resolver = Splat.Locator.CurrentMutable;
                        // Registers Splat's own defaults into that resolver before ReactiveUI adds
                        // its services on top.
                        Splat.ServiceLocationInitialization.InitializeSplat(resolver);

                        // Limits platform registration to the Avalonia namespace, and the next
                        // call registers ReactiveUI's services for that same namespace into the
                        // resolver.
                        ReactiveUI.PlatformRegistrationManager.SetRegistrationNamespaces(ReactiveUI.RegistrationNamespace.Avalonia);
                        ReactiveUI.DependencyResolverMixins.InitializeReactiveUI(resolver, [ReactiveUI.RegistrationNamespace.Avalonia]);
                        // Makes RxApp.MainThreadScheduler dispatch onto the Avalonia UI thread, so
                        // ReactiveUI work marshalled to the main thread runs on the thread that
                        // owns the controls.
                        ReactiveUI.RxApp.MainThreadScheduler = ReactiveUI.Avalonia.AvaloniaScheduler.Instance;
                        // Avalonia implementations of ReactiveUI's view activation and binding
                        // hook, registered in the same collection so the resolver can find them.
                        services.AddSingleton<ReactiveUI.IActivationForViewFetcher, ReactiveUI.Avalonia.AvaloniaActivationForViewFetcher>();
                        services.AddSingleton<ReactiveUI.IPropertyBindingHook, ReactiveUI.Avalonia.AutoDataTemplateBindingHook>();

                        // Setup language translations
                        services.AddSingleton<TranslationSource>();

                        // setup app dependency injections
                        ConfigureServices(services, ctx.Configuration);
                     })
                     .ConfigureLogging(logging =>
                     {
                         // Collects the descriptors whose implementation is the Windows EventLog
                         // logger provider so they can be removed before the host builds. ToList
                         // materialises the matches first because the loop below modifies the
                         // collection.
                         var broken = logging.Services
                             .Where(d => d.ImplementationType == typeof(Microsoft.Extensions.Logging.EventLog.EventLogLoggerProvider))
                             .ToList();

                         foreach (var d in broken)
                             logging.Services.Remove(d);

                         // After ClearProviders, NLog and Sentry are the only logging providers,
                         // so ILogger output reaches the NLog targets set in ConfigureNLog and
                         // Sentry.
                         logging.ClearProviders();
                         logging.AddNLog();
                         // With InitializeSdk false, this provider does not start the Sentry SDK
                         // itself; events are forwarded only if the SDK has been initialised
                         // separately.
                         logging.AddSentry(o => o.InitializeSdk = false);
                     });

        // Build runs the configuration and service callbacks above, but no service has been
        // resolved yet.
        AppHost = builder.Build();
        Container = AppHost.Services;
        
        // Ensure Splat resolves services from Microsoft DI
         Splat.Microsoft.Extensions.DependencyInjection.SplatMicrosoftExtensions.UseMicrosoftDependencyResolver(Container);

        // Register Global Exception Handler
        var logger = Container.GetRequiredService<ILogger<App>>();
        // Faulted tasks whose exceptions were never observed are logged when the runtime raises
        // this event. The handler only logs and does not mark the exception as observed.
        TaskScheduler.UnobservedTaskException += (o, args) => logger.LogError(args.Exception, "An Unhandled Task Exception occurred");

        // This is very important, the service provider must be instantiated
        // at the app start and not injected for the desired service to work
        Container.GetRequiredService<IPdfWorkerPoolService>();
    }

    /// <summary>
    /// Service-locator access for code without constructor injection. It works only after
    /// OnFrameworkInitializationCompleted has set Container, and only while Application.Current is
    /// this App; otherwise the cast yields null and the Container access throws. An unregistered T
    /// comes back null from GetService and is turned into an ArgumentException naming the type.
    /// </summary>
    public static T GetService<T>() where T : class
    {
        var service = (Current as App).Container.GetService(typeof(T)) as T;

        if (service == null)
        {
            throw new ArgumentException($"{typeof(T)} needs to be registered in ConfigureServices within App.axaml.cs.");
        }
        
        return service;
    }

    /// <summary>
    /// Non-generic counterpart of GetService&lt;T&gt; for callers that only have a Type at runtime.
    /// It has the same preconditions and throws the same ArgumentException for unregistered types.
    /// </summary>
    public static object GetService(Type type)
    {
        var service = (Current as App)
            .Container.GetService(type);

        if (service == null)
        {
            throw new ArgumentException($"{type} needs to be registered in ConfigureServices within App.axaml.cs.");
        }
        
        return service;
    }

    /// <summary>
    /// Applies pending EF Core migrations, runs the paper migration and the seed step, then
    /// completes Avalonia's framework initialisation through the base class. The steps are awaited
    /// in sequence, so seeding starts only after the schema is migrated and the paper migration has
    /// finished.
    /// </summary>
    public async Task MigrateDatabase(IServiceProvider serviceProvider)
    {
        // A dedicated scope limits the ApplicationDbContext to this block, so it is disposed when
        // migration ends. If the scope factory is missing, the null-conditional chain skips
        // migration without any error.
        using (var serviceScope = serviceProvider.GetService<IServiceScopeFactory>()?.CreateScope())
        {
            var context = serviceScope?.ServiceProvider.GetRequiredService<ApplicationDbContext>();

            // Five minutes lets long-running migration statements finish instead of hitting the
            // default command timeout.
            context?.Database.SetCommandTimeout(TimeSpan.FromMinutes(5));

            // Migrate is synchronous and blocks the calling thread until all pending migrations
            // are applied.
            context?.Database.Migrate();
        }

        // Both services are resolved from the provider passed in, not from Container, and are
        // transient, so each call gets a new instance.
        await serviceProvider.GetRequiredService<BuiltInPaperMigrationService>().RunOnceAsync();
        await serviceProvider.GetRequiredService<SeedService>().Seed();

        // The base Application completion runs here, after the database work, rather than in
        // OnFrameworkInitializationCompleted.
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Registers what the app resolves. Singletons are shared for the app's lifetime and transients
    /// give a new instance per resolution. Factory lambdas run at resolution time, which is after
    /// Container is assigned, so their reads of Container find it set.
    /// </summary>
    private void ConfigureServices(IServiceCollection services, IConfiguration config)
    {
        // Binds the AppSettings section to IOptions<AppSettings>. The Refit clients below read
        // ApiBaseUrl from it when their HttpClient is created.
        services.Configure<AppSettings>(config.GetSection("AppSettings"));
        
        // Paths.Database is read once here, so every context the factory creates uses this same
        // file path.
        var dbPath = Paths.Database;
        
        // A singleton factory lets consumers create short-lived contexts on demand. Cache=Shared
        // puts this process's SQLite connections to the file into shared-cache mode.
        services.AddDbContextFactory<ApplicationDbContext>(options =>
                // Configures the database provider that the context will use
                options.UseSqlite($"Data Source={dbPath};Cache=Shared"),
            ServiceLifetime.Singleton);
        
        // Makes ILogger<T> available to constructor injection for the services below.
        services.AddLogging();

        // Transients are the better option here, and needed for the multithreaded
        // environment in some instances

        // UI related
        services.AddTransient<FluentAvaloniaTheme>();
        
        // Subscriptions
        services.AddSingleton<IUserSessionContext, UserSessionContext>();
        services.AddTransient<ISubscriptionService, SubscriptionService>();

        // File Context Factory
        services.AddSingleton<IFilesContextFactory, FilesContextFactory>();
        // Each IFilesContext resolution asks the singleton factory for CreateShared. View models
        // that need their own set of files call CreateIndependent on the factory instead, as
        // SplittingViewModel and the page template editor do below.
        services.AddTransient<IFilesContext>(provider => provider.GetRequiredService<IFilesContextFactory>().CreateShared()); // currently the same thing, are used for injections
        
        // Thumbnails
        services.AddTransient<ICanvasThumbnailService, CanvasThumbnailService>();

        // Handles Item setting updates in database and downloads
        services.AddTransient<ICanvasContextApplier, CanvasContextApplier>();

        // Gets sections from memory
        services.AddTransient<ISectionsService, SectionsService>();

        // Gets Settings from hdd
        services.AddTransient<ISettingsService, SettingsService>();

        // Settings exchange ("Import / Export" product area) orchestration and packaging services.
        services.AddTransient<ISettingsExportService, SettingsExportService>();
        // The package builder is transient, while the file store, migrator and validator are
        // singletons shared by every export and import.
        services.AddTransient<ISettingsPackageBuilder, SettingsPackageBuilder>();
        services.AddSingleton<ISettingsPackageFileStore, SettingsPackageFileStore>();
        services.AddSingleton<ISettingsPackageMigrator, SettingsPackageMigrator>();
        services.AddSingleton<ISettingsPackageValidator, SettingsPackageValidator>();
        services.AddTransient<ISettingsImportService, SettingsImportService>();
        services.AddTransient<ISettingsImportPlanner, SettingsImportPlanner>();
        // Seven handlers share one interface. Resolving IEnumerable<ISettingsImportHandler> yields
        // all of them in this order, whereas resolving a single ISettingsImportHandler yields only
        // the last one registered, PageTemplateImportHandler.
        services.AddTransient<ISettingsImportHandler, FileNamingImportHandler>();
        services.AddTransient<ISettingsImportHandler, InstrumentationImportHandler>();
        services.AddTransient<ISettingsImportHandler, IntegrationImportHandler>();
        services.AddTransient<ISettingsImportHandler, PaginationImportHandler>();
        services.AddTransient<ISettingsImportHandler, InstrumentLibraryImportHandler>();
        services.AddTransient<ISettingsImportHandler, PrintingImportHandler>();
        services.AddTransient<ISettingsImportHandler, PageTemplateImportHandler>();
        // Both are resolved by concrete type in MigrateDatabase.
        services.AddTransient<BuiltInPaperMigrationService>();
        services.AddTransient<SeedService>();
        
        // Integrations
        services.AddTransient<LibraryDatabaseServiceFactory>(serviceProvider =>
            {
                // Maps a LibraryDatabaseType to its service at call time. For example,
                // LibraryDatabaseType.Av resolves a new AvLibraryDatabaseService because that type
                // is transient, and any value without a case falls back to
                // NoLibraryDatabaseService.
                Func<LibraryDatabaseType, ILibraryDatabaseService> factoryFunc = (libraryDatabaseType) =>
                {
                    switch (libraryDatabaseType)
                    {
                        case LibraryDatabaseType.Zinfonia:
                            return serviceProvider.GetRequiredService<ZinfoniaLibraryDatabaseService>();
                        case LibraryDatabaseType.Av:
                            return serviceProvider.GetRequiredService<AvLibraryDatabaseService>();
                        case LibraryDatabaseType.Daniels:
                            return serviceProvider.GetRequiredService<DanielsLibraryDatabaseService>();
                        default:
                            return serviceProvider.GetRequiredService<NoLibraryDatabaseService>();
                    }
                };

                // Target-typed new wraps the function in a LibraryDatabaseServiceFactory. The
                // closure captures serviceProvider, so services come from whichever provider
                // resolved the factory.
                return new(factoryFunc);
            }
        );
        // The concrete types are registered themselves because the factory resolves them by class,
        // not by interface. Without a registration, GetRequiredService throws when that type is
        // chosen.
        services.AddTransient<ZinfoniaLibraryDatabaseService>();
        services.AddTransient<AvLibraryDatabaseService>();
        services.AddTransient<DanielsLibraryDatabaseService>();
        services.AddTransient<NoLibraryDatabaseService>();

        // Parsing instrumentation letters/names
        services.AddTransient<IInstrumentationParsingService, OrchestraInstrumentationParsingService>();

        // Gets instruments from db
        services.AddTransient<IInstrumentsService, InstrumentsService>();

        // Print service
        services.AddTransient<IPrintService, WindowsPrintService>();

        // Windows print backend
        services.AddTransient<IWindowsPrintService, WindowsPrintService>();
        // IPrintService and IWindowsPrintService both map to WindowsPrintService as transients, so
        // each resolution of either interface gets its own instance.
        services.AddTransient<IWindowsPrintInteropService, WindowsPrintInteropService>();

        // Microsoft Store subscription
        services.AddTransient<IMicrosoftStoreSubscriptionLinkService, MicrosoftStoreSubscriptionLinkService>();

        // License stores
        services.AddTransient<ILicenseTokenStore>(provider =>
            new WindowsDpapiLicenseTokenStore(Paths.WindowsLicenseFile)
        );

        // JWKS store
        services.AddTransient<ILicenseJwksStore>(provider =>
            new WindowsDpapiLicenseJwksStore(Paths.WindowsLicenseJwksFile)
        );
        
        // Device id
        services.AddTransient<IDeviceIdStore>(provider =>
            new WindowsDpapiDeviceIdStore(Paths.WindowsLicenseDeviceIdFile)
        );

        // The cross-platform abstraction gets the Windows implementation, as printing and the
        // license stores do above.
        services.AddTransient<ICrossPlatformService, WindowsCrossPlatformService>();

        // Imported print configuration compatibility (Windows implementation)
        services.AddSingleton<IImportedPrintConfigurationCompatibilityAnalyzer, WindowsImportedPrintConfigurationCompatibilityAnalyzer>();

        // Font service - singleton
        services.AddSingleton<IFontService, FontService>();

        // App runtime services
        services.AddSingleton<INetworkStatus, NetworkStatus>();
        // Constructed by hand because AuthService takes the cache folder path as well as a logger;
        // the logger category is IAuthService rather than AuthService.
        services.AddSingleton<IAuthService>(sp =>
            new AuthService(Paths.CacheFolder, sp.GetRequiredService<ILogger<IAuthService>>()));

        // User services
        services.AddTransient<IUserService, UserService>();
        services.AddTransient<IUserCache, SettingsUserCache>();
        services.AddTransient<IUserSessionManager, UserSessionManager>();
        
        // UserDevices
        services.AddTransient<IUserDevicesService, UserDevicesService>();
        
        // Licenses
        services.AddTransient<ILicenseService, LicenseService>();
        services.AddTransient<ILicenseJwtValidationService, LicenseJwtValidationService>();

        // Subscriptions
        services.AddTransient<IBillingManagementService, BillingManagementService>();

        // File naming
        services.AddTransient<IFileNameComponentService, FileNameComponentService>();
        services.AddTransient<IFileService, FileService>();
        
        // Diagnostics
        services.AddTransient<IDiagnosticsService, DiagnosticsService>();

        // QuickInstrumentation
        services.AddTransient<IQuickInstrumentationService, QuickInstrumentationService>();

        // Pdf
        services.AddTransient<IPdfDrawingService, PdfDrawingService>();
        services.AddTransient<IPdfDocumentService, PdfDocumentService>();
        services.AddTransient<ITestPdfService, TestPdfService>();
        services.AddTransient<IPdfInitialisationService, PdfInitialisationService>();
        // A singleton, unlike the PDF services just above it. OnFrameworkInitializationCompleted
        // resolves it once at startup, and that same instance is handed to every later consumer.
        services.AddSingleton<IPdfWorkerPoolService, PdfWorkerPoolService>();

        // Editor
        services.AddTransient<IEditorService, EditorService>();

        // Metadata
        services.AddTransient<IMetadataService, MetadataService>();

        // PDF rendering
        services.AddSingleton<IPdfRenderingService, PdfRenderingService>();

        // Crop and rotate service
        services.AddTransient<ICropAndRotateService, CropAndRotateService>();

        // Printing - Controller and queues
        services.AddSingleton<IPrintController, MultiplePrinterPrintController>();
        // Each queue interface maps to one Windows implementation held as a singleton, so any
        // state a queue keeps is shared across all print jobs in the process.
        services.AddSingleton<ISingleSidedPrintQueue, rallezo.Services.Windows.Printing.PrintQueues.SingleSidedPrintQueue>();
        services.AddSingleton<IDriverManagedTwoUpPrintQueue, rallezo.Services.Windows.Printing.PrintQueues.DriverManagedTwoUpPrintQueue>();
        services.AddSingleton<IApplicationManagedTwoUpPrintQueue, rallezo.Services.Windows.Printing.PrintQueues.ApplicationManagedTwoUpPrintQueue>();
        services.AddSingleton<IDoubleSidedLongEdgePrintQueue, rallezo.Services.Windows.Printing.PrintQueues.DoubleSidedLongEdgePrintQueue>();
        services.AddSingleton<IDoubleSidedShortEdgePrintQueue, rallezo.Services.Windows.Printing.PrintQueues.DoubleSidedShortEdgePrintQueue>();
        services.AddSingleton<IDriverManagedBookletPrintQueue, rallezo.Services.Windows.Printing.PrintQueues.DriverManagedBookletPrintQueue>();
        services.AddSingleton<IApplicationManagedBookletPrintQueue, rallezo.Services.Windows.Printing.PrintQueues.ApplicationManagedBookletPrintQueue>();

        // Printing - Routers
        services.AddSingleton<SingleSidedPrintRouter>();
        // Routers are registered only by concrete type, so consumers must request the class
        // itself.
        services.AddSingleton<DoubleSidedLongEdgePrintRouter>();
        services.AddSingleton<DoubleSidedShortEdgePrintRouter>();
        services.AddSingleton<BookletPrintRouter>();
        services.AddSingleton<TwoUpPrintRouter>();
        services.AddSingleton<AccordionPrintRouter>();

        // View models
        services.AddSingleton<MainWindowViewModel>();
        // IScreen forwards to the one MainWindowViewModel, so consumers get the live router.
        services.AddTransient<IScreen>(sp => sp.GetRequiredService<MainWindowViewModel>());
        // ReactiveUI's view locator resolves IViewFor<TViewModel> through Splat, which is backed
        // by this container, so a view model shown through routing needs a matching IViewFor
        // registration like this one.
        services.AddTransient<IViewFor<MainWindowViewModel>, MainWindow>();

        // View models - Startup
        services.AddSingleton<SplashWindowViewModel>();
        // SplashWindow is registered both as itself and as IViewFor<SplashWindowViewModel>. These
        // are two separate singleton registrations, so the container creates a separate instance
        // for each key.
        services.AddSingleton<SplashWindow>();
        services.AddSingleton<IViewFor<SplashWindowViewModel>, SplashWindow>();

        // View models - Main navigation
        services.AddTransient<MainNavigationHostViewModel>();
        services.AddTransient<MainNavigationViewModel>();
        services.AddTransient<SettingsFooterViewModel>();

        // View models - Settings navigation
        services.AddTransient<SettingsNavigationHostViewModel>();
        services.AddTransient<SettingsNavigationViewModel>();

        // View models - Account navigation
        services.AddTransient<AccountFooterViewModel>();
        services.AddTransient<AccountNavigationHostViewModel>();
        services.AddTransient<AccountNavigationViewModel>();
        services.AddTransient<UserProfileViewModel>();
        services.AddTransient<UserDevicesViewModel>();

        // View models - Home
        services.AddTransient<HomeViewModel>();
        services.AddTransient<StartupLoadingViewModel>();
        services.AddTransient<DatabaseSearchViewModel>();
        services.AddTransient<WorkViewModel>();
        // Built by hand so the view model gets an independent files context instead of the shared
        // one. Its other dependencies come from the root Container rather than the resolving
        // provider, and Container itself is passed in.
        services.AddTransient<SplittingViewModel>(provider =>
            new SplittingViewModel(
                provider.GetRequiredService<IFilesContextFactory>().CreateIndependent(),
                Container.GetRequiredService<ILogger<ContainsFilesTabViewModelBase>>(),
                Container.GetRequiredService<IPdfDocumentService>(),
                Container.GetRequiredService<TranslationSource>(),
                Container)
        );
        services.AddTransient<IViewFor<SplittingViewModel>, SplittingView>();

        // Receives the Files of a shared files context. DatabaseSearchViewModel and WorkViewModel
        // are transient, so each FileNamingViewModel gets its own new instances of them.
        services.AddTransient<FileNamingViewModel>(provider => 
             new FileNamingViewModel(
                 provider.GetRequiredService<IFilesContextFactory>().CreateShared().Files,
                 Container.GetRequiredService<ISettingsService>(),
                 Container.GetRequiredService<IInstrumentationParsingService>(),
                 Container.GetRequiredService<ISectionsService>(),
                 Container.GetRequiredService<IInstrumentsService>(),
                 Container.GetRequiredService<IFileService>(),
                 Container.GetRequiredService<IFileNameComponentService>(),
                 Container.GetRequiredService<IQuickInstrumentationService>(),
                 Container.GetRequiredService<IPdfInitialisationService>(),
                 Container.GetRequiredService<DatabaseSearchViewModel>(),
                 Container.GetRequiredService<WorkViewModel>(),
                 Container.GetRequiredService<TranslationSource>(),
                 Container)
         );
        services.AddTransient<IViewFor<FileNamingViewModel>, FileNamingView>();
        
        // View models - Cropping
        services.AddTransient<CroppingViewModel>();
        services.AddTransient<IViewFor<CroppingViewModel>, CroppingView>();

        // View models - Pagination
        services.AddTransient<PaginationViewModel>();
        services.AddTransient<IViewFor<PaginationViewModel>, PaginationView>();
        // The pagination views, view models, page models and spread types are transient, so each
        // resolution yields a new, unshared instance.
        services.AddTransient<SinglePagesView>();
        services.AddTransient<BookletPagesView>();
        services.AddTransient<PageThumbnailViewModel>();
        services.AddTransient<PageThumbnailViewModelWithOverlays>();
        services.AddTransient<PageViewModel>();
        services.AddTransient<SinglePagesViewModel>();
        services.AddTransient<BookletPagesViewModel>();
        services.AddTransient<IFile , FileModel>();
        services.AddTransient<PageModelWithIndex>();
        services.AddTransient<SinglePageSpread>();
        services.AddTransient<TwoPageSpread>();
        services.AddTransient<TwoPageSpreadWithBothFoldOuts>();
        services.AddTransient<TwoPageSpreadWithLeftFoldOut>();
        services.AddTransient<TwoPageSpreadWithRightFoldOut>();
        services.AddTransient<SinglePageSpreadView>();
        services.AddTransient<TwoPageSpreadView>();
        services.AddTransient<TwoPageSpreadWithBothFoldOutsView>();
        services.AddTransient<TwoPageSpreadWithLeftFoldOutView>();
        services.AddTransient<TwoPageSpreadWithRightFoldOutView>();
        
        services.AddTransient<MissingWorkDetailsViewModel>();
        services.AddTransient<IViewFor<MissingWorkDetailsViewModel>, MissingWorkDetailsView>();

        services.AddTransient<ChooseImagePageSizeViewModel>();
        services.AddTransient<IViewFor<ChooseImagePageSizeViewModel>, ChooseImagePageSizeView>();

        services.AddTransient<ChoosePdfPagesViewModel>();
        services.AddTransient<IViewFor<ChoosePdfPagesViewModel>, ChoosePdfPagesView>();

        // View models - Editing
        services.AddTransient<EditingViewModel>();
        services.AddTransient<IViewFor<EditingViewModel>, EditingView>();

        services.AddTransient<PrintingViewModel>();
        services.AddTransient<IViewFor<PrintingViewModel>, PrintingView>();

        // View models - Tacet
        services.AddTransient<TacetViewModel>();
        services.AddTransient<IViewFor<TacetViewModel>, TacetView>();

        // View models - Subscriptions
        services.AddTransient<PurchasingViewModel>();
        services.AddTransient<IViewFor<PurchasingViewModel>, PurchasingView>();

        // View models - Editor
        services.AddTransient<EditorViewModel>();
        services.AddTransient<IViewFor<EditorViewModel>, EditorView>();

        // View models - Settings files
        services.AddTransient<FileSettingsViewModel>();
        services.AddTransient<IViewFor<FileSettingsViewModel>, FileSettingsView>();

        // View models - Settings sections
        services.AddTransient<SectionSettingsViewModel>();
        services.AddTransient<IViewFor<SectionSettingsViewModel>, SectionSettingsView>();
        services.AddTransient<EditSectionViewModel>();
        services.AddTransient<IViewFor<EditSectionViewModel>, EditSectionView>();

        // View models - Settings integrations
        services.AddTransient<ApisSettingsViewModel>();
        services.AddTransient<IViewFor<ApisSettingsViewModel>, ApisSettingsView>();

        // View models - Settings instrument groups
        services.AddTransient<InstrumentationSettingsViewModel>();
        services.AddTransient<IViewFor<InstrumentationSettingsViewModel>, InstrumentationSettingsView>();

        // View models - Settings printer
        services.AddTransient<PrintDefaultSettingsViewModel>();
        services.AddTransient<IViewFor<PrintDefaultSettingsViewModel>, PrintDefaultSettingsView>();
        services.AddTransient<PrinterSettingsViewModel>();
        services.AddTransient<IViewFor<PrinterSettingsViewModel>, PrinterSettingsView>();

        // View models - Settings instruments
        services.AddTransient<InstrumentSettingsViewModel>();
        services.AddTransient<IViewFor<InstrumentSettingsViewModel>, InstrumentSettingsView>();
        services.AddTransient<InstrumentSettingsEditViewModel>();
        services.AddTransient<IViewFor<InstrumentSettingsEditViewModel>, InstrumentSettingsEditView>();

        // View models - Settings page templates
        services.AddTransient<PageTemplateSettingsViewModel>();
        services.AddTransient<IViewFor<PageTemplateSettingsViewModel>, PageTemplateSettingsView>();
        
        // View models - Settings transfer
        services.AddTransient<SettingsTransferViewModel>();
        services.AddTransient<IViewFor<SettingsTransferViewModel>, SettingsTransferView>();
        
        // The embedded editor and the page template view model receive the same independent files
        // context, so both work against one context that is separate from the shared one.
        services.AddTransient<PageTemplateSettingsEditViewModel>(provider =>
        {
            var filesContext = provider.GetRequiredService<IFilesContextFactory>().CreateIndependent();

            // EditorViewModel is constructed directly, not taken from its transient registration.
            // It gets the resolving provider, while the outer view model receives the root
            // Container.
            var editorViewModel = new EditorViewModel(
                filesContext,
                provider.GetRequiredService<CanvasObjectFactory>(),
                provider,
                provider.GetRequiredService<IFontService>(),
                provider.GetRequiredService<IFileService>(),
                provider.GetRequiredService<TranslationSource>(),
                provider.GetRequiredService<IPdfDrawingService>());

             return new PageTemplateSettingsEditViewModel(
                filesContext,
                editorViewModel,
                Container,
                Container.GetRequiredService<IFileService>(),
                Container.GetRequiredService<IPdfDrawingService>(),
                Container.GetRequiredService<IEditorService>(),
                Container.GetRequiredService<ISettingsService>(),
                Container.GetRequiredService<IPdfDocumentService>(),
                Container.GetRequiredService<IPdfInitialisationService>(),
                Container.GetRequiredService<TranslationSource>());
        });
        services.AddTransient<IViewFor<PageTemplateSettingsEditViewModel>, PageTemplateSettingsEditView>();

        // View models - Settings pagination
        services.AddTransient<PaginationSettingsViewModel>();
        services.AddTransient<IViewFor<PaginationSettingsViewModel>, PaginationSettingsView>();

        // View models - Canvas objects
        services.AddTransient<TextCanvasObject>();
        services.AddTransient<TextCanvasObjectView>();
        services.AddTransient<TextPropertiesView>();

        services.AddTransient<PartNumbersCanvasObject>();
        services.AddTransient<PartNumbersCanvasObjectView>();
        services.AddTransient<PartNumbersPropertiesView>();

        services.AddTransient<PartInstrumentsCanvasObject>();
        services.AddTransient<PartInstrumentsCanvasObjectView>();
        services.AddTransient<PartInstrumentsPropertiesView>();

        services.AddTransient<WorkDetailsCanvasObject>();
        services.AddTransient<WorkDetailsCanvasObjectView>();
        services.AddTransient<WorkDetailsCanvasPropertiesView>();

        services.AddTransient<ImageCanvasObject>();
        services.AddTransient<ImageCanvasObjectView>();
        services.AddTransient<ImagePropertiesView>();
        
        services.AddTransient<RectangleCanvasObject>();
        services.AddTransient<RectangleCanvasObjectView>();
        services.AddTransient<RectanglePropertiesView>();
        
        services.AddTransient<CanvasObjectFactory>(serviceProvider => 
        {
            // Example: CanvasObjectType.Image returns a new ImageCanvasObject. Any value without a
            // case falls back to TextCanvasObject, the same result as Text.
            Func<CanvasObjectType, ICanvasObject> factoryFunc = (canvasObjectType) =>
            {
                switch (canvasObjectType)
                {
                    case CanvasObjectType.Text:
                        return serviceProvider.GetRequiredService<TextCanvasObject>();
                    case CanvasObjectType.PartNumber:
                        return serviceProvider.GetRequiredService<PartNumbersCanvasObject>();
                    case CanvasObjectType.PartInstruments:
                        return serviceProvider.GetRequiredService<PartInstrumentsCanvasObject>();
                    case CanvasObjectType.WorkDetails:
                        return serviceProvider.GetRequiredService<WorkDetailsCanvasObject>();
                    case CanvasObjectType.Image:
                        return serviceProvider.GetRequiredService<ImageCanvasObject>();
                    case CanvasObjectType.Rectangle:
                        return serviceProvider.GetRequiredService<RectangleCanvasObject>();
                    default:
                        return serviceProvider.GetRequiredService<TextCanvasObject>();
                }
            };
            
            // Target-typed new wraps the function in a CanvasObjectFactory, which the page
            // template editor above resolves for its EditorViewModel.
            return new(factoryFunc);
        });
        
        // Dialog view models
        services.AddTransient<SendDiagnosticsDialogViewModel>();
        services.AddTransient<IViewFor<SendDiagnosticsDialogViewModel>, SendDiagnosticsDialogView>();
        
        // Refit services with HTTP calls.
        Action<IServiceProvider, HttpClient> configureApiBase = (sp, c) =>
        {
            var app = sp.GetRequiredService<IOptions<AppSettings>>().Value;
            c.BaseAddress = new Uri(app.ApiBaseUrl);
        };

        // Each Refit interface below shares configureApiBase, so all of these API calls go to the
        // one configured base address.
        services.AddRefitClient<IUserApi>()
            .ConfigureHttpClient(configureApiBase);

        services.AddRefitClient<ILicenseApi>()
            .ConfigureHttpClient(configureApiBase);

        services.AddRefitClient<IMicrosoftStoreApi>()
            .ConfigureHttpClient(configureApiBase);

        services.AddRefitClient<IProductsApi>()
            .ConfigureHttpClient(configureApiBase);

        services.AddRefitClient<IBillingManagementApi>()
            .ConfigureHttpClient(configureApiBase);

        services.AddRefitClient<IPaddleCheckoutApi>()
            .ConfigureHttpClient(configureApiBase);

        // JWKS should use the same base path
        services.AddRefitClient<ILicenseJwksApi>()
            .ConfigureHttpClient(configureApiBase);

        services.AddRefitClient<IUserDevicesApi>()
            .ConfigureHttpClient(configureApiBase);

    }
  
    /// <summary>
    /// Click handler that passes a fixed external link to LinkHelper.TryOpenLink.
    /// </summary>
    public void About_Click(object sender, EventArgs e)
    {
        LinkHelper.TryOpenLink("https://www.sheetmusicprep.example");
    }
    /// <summary>
    /// Builds NLog's configuration in code and installs it on LogManager; the NLog provider added
    /// in ConfigureLogging writes through these targets and rules. It is static and does not touch
    /// the container, so it can run before the host exists.
    /// </summary>
    public static void ConfigureNLog()
    {
        var config = new NLog.Config.LoggingConfiguration();

        // Main plain-text log, fed by the catch-all Warn rule below. The file is archived every
        // Monday with a year-month-day suffix and at most seven archives are kept, which leaves
        // about seven weeks of history plus the current file.
        var fileTarget = new NLog.Targets.FileTarget("appFile")
        {

            FileName = Paths.Logs,

            // Archive settings (so old logs keep their .log extension)
            ArchiveFileName = Paths.Logs,
            ArchiveEvery = NLog.Targets.FileArchivePeriod.Monday,
            ArchiveSuffixFormat = "-{1:yyyy-MM-dd}",
            MaxArchiveFiles = 7,
            
            // normal app log layout
            Layout = "${longdate}|${uppercase:${level}}|${logger}|${message} ${exception:format=tostring}",
            KeepFileOpen = false,
            CreateDirs = true,

            // Keep it readable in editors
            Encoding = Encoding.UTF8,
        };
        
        // Structured layout for print diagnostics. IncludeEventProperties and
        // IncludeScopeProperties add structured log properties and scope values as extra JSON
        // fields beside the fixed attributes below.
        var jsonLayout = new JsonLayout
        {
            IncludeEventProperties = true, // <<-- gets Dictionary props into the json object
            IncludeScopeProperties = true
        };
        
        // Each attribute becomes one JSON field. For example, an Info event carries a round-trip
        // timestamp, level INFO, the logger name, the rendered message and the exception text.
        jsonLayout.Attributes.Add(new JsonAttribute("timestamp", "${date:format=o}"));
        jsonLayout.Attributes.Add(new JsonAttribute("level", "${level:uppercase=true}"));
        jsonLayout.Attributes.Add(new JsonAttribute("logger", "${logger}"));
        jsonLayout.Attributes.Add(new JsonAttribute("message", "${message}"));
        jsonLayout.Attributes.Add(new JsonAttribute("exception", "${exception:format=tostring}"));

        // Separate file for print diagnostics, with the same weekly archiving as the app log but
        // one JSON object per event instead of the plain-text layout.
        var printDiagnosticsTarget = new NLog.Targets.FileTarget("printDiagnosticsFile")
        {
            FileName = Paths.PrintDiagnosticsLogs,

            // Archive settings (so old logs keep their .log extension)
            ArchiveFileName = Paths.PrintDiagnosticsLogs,
            ArchiveEvery = NLog.Targets.FileArchivePeriod.Monday,
            ArchiveSuffixFormat = "-{1:yyyy-MM-dd}",
            MaxArchiveFiles = 7,
            
            Layout = jsonLayout,
            KeepFileOpen = false,
            CreateDirs = true,

            Encoding = Encoding.UTF8,
        };
        
        // The async wrappers queue events and write them on a background thread, so logging calls
        // do not wait on file I/O. The rules below target the wrappers, not the inner file
        // targets.
        var asyncFileTarget = new NLog.Targets.Wrappers.AsyncTargetWrapper(fileTarget)
        {
            Name = "asyncAppFile"
        };

        var asyncPrintDiagnosticsTarget = new NLog.Targets.Wrappers.AsyncTargetWrapper(printDiagnosticsTarget)
        {
            Name = "asyncPrintDiagnosticsFile"
        };

        config.AddTarget(asyncFileTarget);
        config.AddTarget(asyncPrintDiagnosticsTarget);
        
        // Rules are checked in order. A Printing.Diagnostics* event at Info or above goes only to
        // the diagnostics file. For example, a Warn event from Printing.Diagnostics.Queue lands in
        // the JSON file but not in the app log.
        config.LoggingRules.Add(
            new NLog.Config.LoggingRule(
                loggerNamePattern: "Printing.Diagnostics*",
                minLevel: NLog.LogLevel.Info,
                target: asyncPrintDiagnosticsTarget)
            {
                Final = true, // prevents duplication into appFile rule below
            }
        );
        
        // Catch-all with Warn as the minimum, so Info and Debug events from other loggers are not
        // written anywhere. A Debug event from a Printing.Diagnostics logger misses the first
        // rule's Info minimum and then fails this rule too.
        config.LoggingRules.Add(
            new NLog.Config.LoggingRule(
                loggerNamePattern: "*",
                minLevel: NLog.LogLevel.Warn,
                target: asyncFileTarget
            )
        );
        
        // Assigning Configuration applies these targets and rules at once to every NLog logger.
        LogManager.Configuration = config;
    }
}
