/*
 * Builds the application's service container in one pass. Register reads layered configuration and
 * sets up NLog and the Sentry logging provider. It then adds the database factory, application
 * services, PDF and printing machinery, platform stores, screens and HTTP API clients. Most
 * registrations are transient; the ones holding state every consumer must share are singletons,
 * such as the translation source, current licence and ensemble, PDF worker pool, print queues,
 * routers and controller. A few view models and factories are built by hand, either to hand over a
 * working set from IFilesContextFactory or to map an enum to an instance. AppSettings feeds
 * ApiBaseUrl into every API client, and the NLog setup replaces the process-wide logging
 * configuration as a side effect of registration.
 */
using FluentAvalonia.Styling;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using rallezo.Context;
using rallezo.Context.Canvas;
using rallezo.Domain;
using rallezo.Lang;
using rallezo.Services.Auth;
using rallezo.Services.BillingManagement;
using rallezo.Services.Canvas;
using rallezo.Services.CrossPlatform;
using rallezo.Services.CropAndRotate;
using rallezo.Services.Diagnostics;
using rallezo.Services.Ensembles;
using rallezo.Services.Export;
using rallezo.Services.FileNaming;
using rallezo.Services.InstrumentationParsing;
using rallezo.Services.InstrumentationParsing.Engine;
using rallezo.Services.InstrumentationParsing.Model;
using rallezo.Services.InstrumentationParsing.Persistence;
using rallezo.Services.InstrumentationParsing.Shorthand;
using rallezo.Services.InstrumentsAndSections;
using rallezo.Services.Integrations;
using rallezo.Services.License;
using rallezo.Services.Mac.CrossPlatform;
using rallezo.Services.Mac.Licensing;
using rallezo.Services.Mac.Pdf;
using rallezo.Services.Mac.Printing;
using rallezo.Services.Mac.Printing.PrintQueues;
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
using rallezo.Utilities;
using rallezo.ViewModels;
using rallezo.ViewModels.Account;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.ViewModels.Export;
using rallezo.ViewModels.FileNaming;
using rallezo.ViewModels.Home;
using rallezo.ViewModels.Navigation;
using rallezo.ViewModels.Pagination;
using rallezo.ViewModels.Pagination.PageSpreads;
using rallezo.ViewModels.Pages;
using rallezo.ViewModels.Settings;
using rallezo.ViewModels.Settings.Ensemble;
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
using rallezo.Views.Export;
using rallezo.Views.FileNaming;
using rallezo.Views.Pagination;
using rallezo.Views.Pagination.PageSpreads;
using rallezo.Views.Settings;
using rallezo.Views.Settings.Ensemble;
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
using Projektanker.Icons.Avalonia.FontAwesome;
using Projektanker.Icons.Avalonia.MaterialDesign;
using Refit;
using Sentry.Extensions.Logging;
using ReactiveUI;
using ReactiveUI.Avalonia;
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Extensions.Logging;
using LogLevel = NLog.LogLevel;
using rallezo.Services.History;

namespace rallezo.DI;

/// <summary>
/// Registers OrchestrateLTK application services, view models, and views with the service collection.
/// </summary>
public static class RegisterServices
{
    private static string? _environmentOverride;

    public static void Initialise(string[] args)
    {
    }

    /// <summary>
    /// Builds and configures the <see cref="IServiceCollection"/> used by the application.
    /// </summary>
    public static void Register(IServiceCollection services)
    {
        // Checked first so that a null collection fails before any side effect, in particular
        // before ConfigureNLog replaces the global NLog configuration.
        ArgumentNullException.ThrowIfNull(services);

        // Configuration is read now, at registration time, not when the provider is built, so the
        // JSON files must be in place when Register runs.
        var configuration = BuildConfiguration();
        RegisterConfiguration(services, configuration);
        RegisterLogging(services);
        // The order of these calls hardly matters, because the container resolves lazily. It
        // matters only where one interface is registered more than once: a single resolve then
        // gets the last registration.
        RegisterDatabaseServices(services);
        RegisterCoreApplicationServices(services);
        RegisterPdfServices(services);
        RegisterPrintingServices(services);
        RegisterPlatformServices(services);
        RegisterViewModelsAndViews(services);
        RegisterRefitClients(services);
    }

    /// <summary>
    /// Builds the merged <see cref="IConfiguration"/> for the current environment.
    /// </summary>
    private static IConfiguration BuildConfiguration()
    {
        // Falls through DOTNET_ENVIRONMENT, then ASPNETCORE_ENVIRONMENT, then the Production
        // constant, and only an unset variable falls through. For example, with DOTNET_ENVIRONMENT
        // unset and ASPNETCORE_ENVIRONMENT set to Development, the second JSON file is
        // appsettings.Development.json.
        var environment =
            Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") ??
            Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ??
            Environments.Production;

        // Sources added later override earlier ones key by key: the base JSON, then the
        // environment JSON, then the environment variables.
        var builder = new ConfigurationBuilder();

        // add in MacOS so the DMG application can find the JSON files
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            builder.SetBasePath(Paths.ContentFolder);

        // Both files are optional, so a missing file adds no keys instead of throwing. The RALLEZO_
        // prefix is stripped and a double underscore becomes the section separator, so
        // RALLEZO_AppSettings__ApiBaseUrl overrides AppSettings:ApiBaseUrl from either file.
        return builder
            .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
            .AddJsonFile($"appsettings.{environment}.json", optional: true, reloadOnChange: true)
            .AddEnvironmentVariables("RALLEZO_")
            .Build();
    }

    /// <summary>
    /// Registers the application configuration and bound option objects.
    /// </summary>
    private static void RegisterConfiguration(IServiceCollection services, IConfiguration configuration)
    {
        // The variable is typed IConfiguration, so this registers the instance under
        // IConfiguration itself, and consumers must ask for that interface.
        services.AddSingleton(configuration);

        // Binds the AppSettings section to options. With reloadOnChange on the JSON sources, a
        // monitor-based consumer can see later edits, but IOptions<AppSettings> keeps the first
        // value it builds.
        services.Configure<AppSettings>(configuration.GetSection("AppSettings"));

        // Reject missing or malformed address settings up front and fall back to defaults — a blank
        // address would otherwise only fail when that service is first used.
        services.PostConfigure<AppSettings>(appSettings =>
        {
            // PostConfigure runs after every Configure step, each time an AppSettings instance is
            // built. Each name returned here is one setting that was replaced, and each gets one
            // warning through NLog's static logger. That warning reaches the main log file because
            // the catch-all rule accepts Warn and above.
            foreach (var setting in appSettings.UseDefaultsWhereMissing())
                NLog.LogManager.GetCurrentClassLogger().Warn($"AppSettings.{setting} is missing or not a web address; using the built-in one.");
        });
    }

    /// <summary>
    /// Registers logging providers, including Sentry integration.
    /// </summary>
    private static void RegisterLogging(IServiceCollection services)
    {
        // Runs before AddLogging, so the file targets are already active for anything written
        // through NLog while the container is still being set up.
        ConfigureNLog();

        // NLog's provider hands every ILogger entry to the file targets ConfigureNLog set up.
        services.AddLogging(logging => logging.AddNLog().AddSentry(options =>
        {
            // The provider does not start the Sentry SDK itself; it only forwards entries to the
            // SDK that Program has already initialised.
            // A filter that returns true drops the entry, and this one looks only at the category,
            // ignoring level, event id and exception. IsEfDatabaseLog matches an ordinal prefix,
            // so Microsoft.EntityFrameworkCore.Database.Command is dropped and
            // Microsoft.EntityFrameworkCore.Query is kept. A null category is also kept, because
            // the null-conditional result compares unequal to true.
            options.AddLogEntryFilter((category, _, _, _) => IsEfDatabaseLog(category));
        }));
    }

    /// <summary>
    /// Drops the EF Core query debug output Sentry captures as logs.
    /// </summary>
    /// <remarks>
    /// The SQL the app runs can legitimately contain things that must never reach an external
    /// service — parameter values (names, serials, work details) and the Paddle customer id in the
    /// billing queries — and those ride along on breadcrumbs and attachments. Application
    /// exceptions raised from the same SQL are logged by other categories and are unaffected.
    /// </remarks>
    public static bool IsEfDatabaseLog(string? category)
        => category?.StartsWith("Microsoft.EntityFrameworkCore.Database", StringComparison.Ordinal) == true;

    /// <summary>
    /// Registers database context factory and database-related services.
    /// </summary>
    private static void RegisterDatabaseServices(IServiceCollection services)
    {
        // The path is read once here and captured, so changing Paths.Database after registration
        // does not affect the connection.
        var databasePath = Paths.Database;
        // A factory is registered instead of a scoped context, so each caller creates its own
        // ApplicationDbContext with CreateDbContext and must dispose it. This suits singletons and
        // background work, which have no scope of their own.
        services.AddDbContextFactory<ApplicationDbContext>(options =>
        {
            // The options lambda runs when the factory builds its options, and
            // DatabaseConnection.For turns the captured path into the SQLite connection setting.
            options.UseSqlite(DatabaseConnection.For(databasePath));
        });

        // Transient, so each resolve gets a fresh instance and nothing carries over between uses.
        services.AddTransient<SeedService>();
        services.AddTransient<DatabaseStartupService>();
    }

    /// <summary>
    /// Registers the core application services, context, and platform theme/loading.
    /// </summary>
    private static void RegisterCoreApplicationServices(IServiceCollection services)
    {
        // Transient: every resolve builds a new theme object.
        services.AddTransient<FluentAvaloniaTheme>();

        // Localization — one shared instance so the whole app re-reads when the language changes.
        services.AddSingleton<TranslationSource>();

        // Theme — one shared instance.
        services.AddSingleton<ThemeSwitcher>();
        // These preference objects and the notifier are singletons, so every screen reads and
        // changes the same instance.
        services.AddSingleton<ThumbnailPreferences>();
        services.AddSingleton<RulerPreferences>();
        services.AddSingleton<MissingFileNotifier>();
        // Built by hand because no TimeProvider is registered in this collection, so the container
        // could not supply the third argument; TimeProvider.System gives the real clock. As a
        // singleton, the handler keeps the translation source and logger it gets on first resolve.
        services.AddSingleton<GlobalErrorHandler>(provider => new GlobalErrorHandler(
            provider.GetRequiredService<TranslationSource>(),
            provider.GetRequiredService<ILogger<GlobalErrorHandler>>(),
            TimeProvider.System));

        // One place that decides whether a selected PDF may be used, so the splitting and file
        // naming screens can't drift apart on what counts as protected.
        services.AddSingleton<ProtectedFileGate>(provider => new ProtectedFileGate(
            provider.GetRequiredService<IPdfDocumentService>(),
            provider.GetRequiredService<ISettingsService>(),
            provider.GetRequiredService<TranslationSource>()));

        // Password prompt used by the PDF paths when one is asked for.
        services.AddSingleton<IPdfPasswordPrompt, PdfPasswordPrompt>();

        // Raised when a selected PDF turns out to be damaged.
        services.AddSingleton<IDamagedPdfNotice>(provider => new DamagedPdfNotifier(
            provider.GetRequiredService<TranslationSource>(),
            provider.GetRequiredService<ILogger<DamagedPdfNotifier>>()));

        // User session state — one shared instance.
        services.AddSingleton<IUserSessionContext, UserSessionContext>();

        // Subscription discovery (Microsoft Store availability) for the account page.
        services.AddTransient<ISubscriptionService, SubscriptionService>();

        // Histories.
        services.AddSingleton<HistoryFolder>(_ => new HistoryFolder(null));

        // File context — shared per-user working set (IFilesContextFactory.CreateShared) and
        // per-editor independent working sets (IFilesContextFactory.CreateIndependent).
        services.AddSingleton<IFilesContextFactory, FilesContextFactory>();
        // Every resolve of IFilesContext goes through CreateShared, the same call the file naming
        // and splitting registrations make. Injected consumers therefore join that shared working
        // set. The factory is a singleton, so all of them use one factory.
        services.AddTransient<IFilesContext>(provider => provider.GetRequiredService<IFilesContextFactory>().CreateShared());

        // Canvas thumbnail rendering.
        services.AddTransient<ICanvasThumbnailService, CanvasThumbnailService>();
        services.AddTransient<ICanvasContextApplier, CanvasContextApplier>();

        // File naming services.
        services.AddTransient<ISectionsService, SectionsService>();
        // ISettingsService is transient, but singletons such as ProtectedFileGate keep the one
        // instance they received for the life of the app.
        services.AddTransient<ISettingsService, SettingsService>();

        // The factory gets a delegate rather than instances, so a library service is only built
        // when one is asked for. The delegate captures the provider that built the factory.
        services.AddTransient<LibraryDatabaseServiceFactory>(provider => new LibraryDatabaseServiceFactory(libraryDatabaseType =>
        {
            // Each enum value maps to its concrete class, and any value outside the four named
            // cases gets NoLibraryDatabaseService, the same as None. For example,
            // LibraryDatabaseType.ArtsVision yields a new AvLibraryDatabaseService. The four concrete
            // classes must stay registered below, or GetRequiredService throws
            // InvalidOperationException when that type is asked for.
            return libraryDatabaseType switch
            {
                LibraryDatabaseType.Zinfonia => provider.GetRequiredService<ZinfoniaLibraryDatabaseService>(),
                LibraryDatabaseType.ArtsVision => provider.GetRequiredService<AvLibraryDatabaseService>(),
                LibraryDatabaseType.Daniels => provider.GetRequiredService<DanielsLibraryDatabaseService>(),
                LibraryDatabaseType.None => provider.GetRequiredService<NoLibraryDatabaseService>(),
                _ => provider.GetRequiredService<NoLibraryDatabaseService>() // Default
            };
        }));

        // Register each integration service
        services.AddTransient<ZinfoniaLibraryDatabaseService>();
        services.AddTransient<AvLibraryDatabaseService>();
        services.AddTransient<DanielsLibraryDatabaseService>();
        services.AddTransient<NoLibraryDatabaseService>();
        // CreateDefault runs once, on first resolve, and that one engine is handed to every
        // parsing service, so any state it keeps is seen by every caller.
        services.AddSingleton<IInstrumentationParsingEngine>(_ => InstrumentationParsingEngine.CreateDefault());
        services.AddTransient<IInstrumentationParsingSchemeService, InstrumentationParsingSchemeService>();
        services.AddTransient<IInstrumentationParsingService, InstrumentationParsingService>();
        services.AddTransient<IShorthandService, ShorthandService>();
        services.AddTransient<IInstrumentsService, InstrumentsService>();
        services.AddTransient<ISectionNamingGroupService, SectionNamingGroupService>();
        // The font service and the network status are singletons, so every consumer sees one
        // shared instance.
        services.AddSingleton<IFontService, FontService>();
        services.AddSingleton<INetworkStatus, NetworkStatus>();
        // Built by hand to pass Paths.CacheFolder, which is read on first resolve, not at
        // registration. The logger is typed to the interface, so its category is the IAuthService
        // name rather than AuthService.
        services.AddSingleton<IAuthService>(provider =>
        {
            var logger = provider.GetRequiredService<ILogger<IAuthService>>();
            return new AuthService(Paths.CacheFolder, logger);
        });
        services.AddTransient<IUserService, UserService>();
        services.AddTransient<IUserCache, SettingsUserCache>();
        services.AddTransient<IUserSessionManager, UserSessionManager>();
        services.AddTransient<IUserDevicesService, UserDevicesService>();
        services.AddTransient<ILicenseService, LicenseService>();
        services.AddTransient<ILicenseJwtValidationService, LicenseJwtValidationService>();
        // A singleton, so every transient licensing service above receives the same
        // ICurrentLicense instance.
        services.AddSingleton<ICurrentLicense, CurrentLicense>();
        services.AddTransient<IBillingManagementService, BillingManagementService>();
        services.AddTransient<IFileNameComponentService, FileNameComponentService>();
        services.AddSingleton<IPartDesignationPatternSource, rallezo.Lang.PartDesignationPatternSource>();
        services.AddTransient<IFileService, FileService>();
        services.AddTransient<IFileNamingProfileService, FileNamingProfileService>();
        services.AddTransient<ISectionGroupNumberingService, SectionGroupNumberingService>();
        services.AddTransient<IPlayerBuilder, PlayerBuilder>();
        services.AddTransient<IDiagnosticsService, DiagnosticsService>();
        services.AddTransient<IQuickInstrumentationService, QuickInstrumentationService>();
        services.AddTransient<IEnsembleService, EnsembleService>();
        // A singleton, like the current licence, so every screen that asks for ICurrentEnsemble
        // gets the same instance.
        services.AddSingleton<ICurrentEnsemble, CurrentEnsemble>();
        services.AddSingleton<IAppAssetProvider, AvaloniaAppAssetProvider>();
        services.AddTransient<IEditorService, EditorService>();
        services.AddTransient<IMetadataService, MetadataService>();
        services.AddTransient<IFileDetailsService, FileDetailsService>();

        // Object rotation
        services.AddTransient<ICropAndRotateService, CropAndRotateService>();

        // Settings import/export.
        services.AddTransient<ISettingsExportService, SettingsExportService>();
        // The package builder is transient, while the file store, migrator and validator are
        // singletons, so one instance of each serves every import and export.
        services.AddTransient<ISettingsPackageBuilder, SettingsPackageBuilder>();
        services.AddSingleton<ISettingsPackageFileStore, SettingsPackageFileStore>();
        services.AddSingleton<ISettingsPackageMigrator, SettingsPackageMigrator>();
        services.AddSingleton<ISettingsPackageValidator, SettingsPackageValidator>();
        services.AddTransient<ISettingsImportService, SettingsImportService>();
        services.AddTransient<ISettingsImportPlanner, SettingsImportPlanner>();
        // Seven registrations share ISettingsImportHandler. Asking for
        // IEnumerable<ISettingsImportHandler> yields all seven in this order, starting with
        // FileNamingImportHandler. Asking for a single handler yields only the last one,
        // PageTemplateImportHandler. Reordering these lines changes the enumeration order.
        services.AddTransient<ISettingsImportHandler, FileNamingImportHandler>();
        services.AddTransient<ISettingsImportHandler, InstrumentationImportHandler>();
        services.AddTransient<ISettingsImportHandler, IntegrationImportHandler>();
        services.AddTransient<ISettingsImportHandler, PaginationImportHandler>();
        services.AddTransient<ISettingsImportHandler, InstrumentLibraryImportHandler>();
        services.AddTransient<ISettingsImportHandler, PrintingImportHandler>();
        services.AddTransient<ISettingsImportHandler, PageTemplateImportHandler>();
        services.AddTransient<BuiltInPaperMigrationService>();
        DataMigrations.AddDataMigrations(services);
    }

    /// <summary>
    /// Registers PDF and printing domain services and worker pool infrastructure.
    /// </summary>
    private static void RegisterPdfServices(IServiceCollection services)
    {
        // PDF services
        services.AddTransient<IPdfDrawingService, PdfDrawingService>();
        services.AddTransient<IPdfDocumentService, PdfDocumentService>();
        // One UI-thread helper for the whole app, registered under its fully qualified names.
        services.AddSingleton<rallezo.Services.Helpers.IUiThread, rallezo.Utilities.AvaloniaUiThread>();

        services.AddTransient<ITestPdfService, TestPdfService>();
        services.AddTransient<IPdfInitialisationService, PdfInitialisationService>();
        // The worker factory is a singleton, and so is the pool built from it, so every PDF
        // operation draws on one shared pool.
        services.AddSingleton<IPdfWorkerFactory, PdfWorkerProcessFactory>();
        // Built by hand, like GlobalErrorHandler, because TimeProvider.System has to be supplied
        // explicitly. The pool holds the singleton factory, and both live as long as the app.
        services.AddSingleton<IPdfWorkerPoolService>(provider =>
        {
            var factory = provider.GetRequiredService<IPdfWorkerFactory>();
            var logger = provider.GetRequiredService<ILogger<PdfWorkerPoolService>>();
            return new PdfWorkerPoolService(factory, logger, TimeProvider.System);
        });
        // Rendering is a singleton, so every screen shares one rendering service, which in turn
        // uses the shared pool.
        services.AddSingleton<IPdfRenderingService, PdfRenderingService>();
        services.AddTransient<IMacPdfDrawingService, MacPdfDrawingService>();
    }

    /// <summary>
    /// Registers printing domain services, print queues, routers, and controllers.
    /// </summary>
    private static void RegisterPrintingServices(IServiceCollection services)
    {
        // One controller for the whole app, so every print job passes through the same instance.
        services.AddSingleton<IPrintController, MultiplePrinterPrintController>(); // Single instance

        services.AddTransient<ICopyLabelService, CopyLabelService>();
        services.AddTransient<ICopyLabelTexts, CopyLabelTexts>();

        // IPrintService and IMacPrintService are separate transient registrations of
        // MacPrintService. Each resolve of either interface builds its own MacPrintService, so the
        // two never share an instance.
        services.AddTransient<IPrintService, MacPrintService>();
        services.AddTransient<IMacPrintService, MacPrintService>();
        services.AddTransient<IMacPrintInteropService, MacPrintInteropService>();

        // Print queues - register as singletons to maintain state across jobs.
        services.AddSingleton<ISingleSidedPrintQueue, MacSingleSidedPrintQueue>();
        // Each queue interface gets its own instance, so the driver-managed and
        // application-managed two-up and booklet queues never share state with each other.
        services.AddSingleton<IDriverManagedTwoUpPrintQueue, MacDriverManagedTwoUpPrintQueue>();
        services.AddSingleton<IApplicationManagedTwoUpPrintQueue, MacApplicationManagedTwoUpPrintQueue>();
        services.AddSingleton<IDoubleSidedLongEdgePrintQueue, MacDoubleSidedLongEdgePrintQueue>();
        services.AddSingleton<IDoubleSidedShortEdgePrintQueue, MacDoubleSidedShortEdgePrintQueue>();
        services.AddSingleton<IDriverManagedBookletPrintQueue, MacDriverManagedBookletPrintQueue>();
        services.AddSingleton<IApplicationManagedBookletPrintQueue, MacApplicationManagedBookletPrintQueue>();

        // Platform capability check for an imported printing setup.
        services.AddSingleton<IImportedPrintConfigurationCompatibilityAnalyzer, MacImportedPrintConfigurationCompatibilityAnalyzer>();

        // Print routers - register as singletons as well.
        services.AddSingleton<SingleSidedPrintRouter>();
        // Routers are registered only under their own class, so consumers must ask for the class
        // itself; no interface resolves to them here.
        services.AddSingleton<DoubleSidedLongEdgePrintRouter>();
        services.AddSingleton<DoubleSidedShortEdgePrintRouter>();
        services.AddSingleton<BookletPrintRouter>();
        services.AddSingleton<TwoUpPrintRouter>();
        services.AddSingleton<AccordionPrintRouter>();
    }

    /// <summary>
    /// Registers platform-specific services such as macOS Keychain storage.
    /// </summary>
    private static void RegisterPlatformServices(IServiceCollection services)
    {
        services.AddTransient<ICrossPlatformService, MacCrossPlatformService>();
        // The licensing state store is a singleton, while the token and device-id stores are
        // transient and built fresh on each resolve.
        services.AddSingleton<ILicensingStateStore, MacSecKeyChainLicensingStateStore>();
        services.AddTransient<ILicenseTokenStore, MacLicenseTokenStore>();
        // FileLicenseJwksStore is given Paths.MacLicenseJwksFile when it is first resolved, and
        // that one store is then reused.
        services.AddSingleton<ILicenseJwksStore>(_ => new FileLicenseJwksStore(Paths.MacLicenseJwksFile));
        services.AddTransient<IDeviceIdStore, MacDeviceIdStore>();
    }

    /// <summary>
    /// Registers view models, views, and navigation infrastructure.
    /// </summary>
    private static void RegisterViewModelsAndViews(IServiceCollection services)
    {
        // These calls only group the registrations; their order makes no difference, because none
        // of these types is registered twice.
        RegisterApplicationShell(services);
        RegisterNavigation(services);
        RegisterHomeAndAccountViews(services);
        RegisterFileAndPaginationViews(services);
        RegisterEditorViews(services);
        RegisterSettingsViews(services);
        RegisterDialogViews(services);
    }

    /// <summary>
    /// Registers the application shell view model, screen, and main window/splash views.
    /// </summary>
    private static void RegisterApplicationShell(IServiceCollection services)
    {
        // A singleton, and the IScreen registration below forwards to this type, so every IScreen
        // request gets the same MainWindowViewModel.
        services.AddSingleton<MainWindowViewModel>();

        // Main screen
        services.AddTransient<IScreen>(provider => provider.GetRequiredService<MainWindowViewModel>());

        // Pairs the window with its view model through ReactiveUI's IViewFor<T> contract; the same
        // pattern is used for every screen below.
        services.AddTransient<IViewFor<MainWindowViewModel>, MainWindow>();

        // The splash view model and window are singletons, so repeated requests return the same
        // splash instance.
        services.AddSingleton<SplashWindowViewModel>();
        services.AddSingleton<SplashWindow>();
        services.AddSingleton<IViewFor<SplashWindowViewModel>, SplashWindow>();
    }

    /// <summary>
    /// Registers navigation view models.
    /// </summary>
    private static void RegisterNavigation(IServiceCollection services)
    {
        // Navigation hosts and lists are transient, so each host that is built gets fresh
        // navigation view models.
        services.AddTransient<MainNavigationHostViewModel>();
        services.AddTransient<MainNavigationViewModel>();
        services.AddTransient<SettingsFooterViewModel>();
        services.AddTransient<SettingsNavigationHostViewModel>();
        services.AddTransient<SettingsNavigationViewModel>();
        services.AddTransient<AccountFooterViewModel>();
        services.AddTransient<AccountNavigationHostViewModel>();
        services.AddTransient<AccountNavigationViewModel>();
    }

    /// <summary>
    /// Registers account and home-dashboard view models.
    /// </summary>
    private static void RegisterHomeAndAccountViews(IServiceCollection services)
    {
        services.AddTransient<UserProfileViewModel>();
        services.AddTransient<UserDevicesViewModel>();
        services.AddTransient<HomeViewModel>();
        services.AddTransient<StartupLoadingViewModel>();
        services.AddTransient<DatabaseSearchViewModel>();
        services.AddTransient<WorkViewModel>();
        services.AddTransient<PurchasingViewModel>();
        // Purchasing is the only view model in this group paired with a view through IViewFor.
        services.AddTransient<IViewFor<PurchasingViewModel>, PurchasingView>();
    }

    /// <summary>
    /// Registers PDF splitting, file naming, cropping, and pagination view models and views.
    /// </summary>
    private static void RegisterFileAndPaginationViews(IServiceCollection services)
    {
        // Built by hand so that splitting works on its own file set from CreateIndependent, while
        // its history context comes from the shared set. Splitting changes are recorded in the
        // shared history but do not touch the shared file list.
        services.AddTransient<SplittingViewModel>(provider =>
        {
            var factory = provider.GetRequiredService<IFilesContextFactory>();
            // Each SplittingViewModel gets a new independent set, so two splitting screens never
            // share files.
            var independent = factory.CreateIndependent();
            // The logger is typed to ContainsFilesTabViewModelBase, so entries carry the
            // base-class category. The provider itself is passed so the view model can resolve
            // more services later. The container does not build this type, so a new constructor
            // parameter has to be added here by hand.
            return new SplittingViewModel(
                independent,
                factory.CreateShared().HistoryContext,
                provider.GetRequiredService<ILogger<ContainsFilesTabViewModelBase>>(),
                provider.GetRequiredService<IPdfDocumentService>(),
                provider.GetRequiredService<TranslationSource>(),
                provider,
                provider.GetRequiredService<ProtectedFileGate>());
        });
        services.AddTransient<IViewFor<SplittingViewModel>, SplittingView>();

        // File naming takes both its files and its history from one CreateShared call, so it works
        // on the same working set as IFilesContext consumers.
        services.AddTransient<FileNamingViewModel>(provider =>
        {
            var factory = provider.GetRequiredService<IFilesContextFactory>();
            var shared = factory.CreateShared();
            // DatabaseSearchViewModel and WorkViewModel are transient, so each FileNamingViewModel
            // gets its own fresh pair. Every other argument keeps its registered lifetime, and any
            // new constructor parameter must be added here by hand.
            return new FileNamingViewModel(
                shared.Files,
                shared.HistoryContext,
                provider.GetRequiredService<ISettingsService>(),
                provider.GetRequiredService<IInstrumentationParsingService>(),
                provider.GetRequiredService<ISectionsService>(),
                provider.GetRequiredService<IInstrumentsService>(),
                provider.GetRequiredService<IFileService>(),
                provider.GetRequiredService<IQuickInstrumentationService>(),
                provider.GetRequiredService<IPdfInitialisationService>(),
                provider.GetRequiredService<DatabaseSearchViewModel>(),
                provider.GetRequiredService<WorkViewModel>(),
                provider.GetRequiredService<TranslationSource>(),
                provider,
                provider.GetRequiredService<ISectionGroupNumberingService>(),
                provider.GetRequiredService<ISectionNamingGroupService>(),
                provider.GetRequiredService<IPlayerBuilder>(),
                provider.GetRequiredService<IEnsembleService>(),
                provider.GetRequiredService<ICurrentEnsemble>(),
                provider.GetRequiredService<IFileNamingProfileService>(),
                provider.GetRequiredService<ProtectedFileGate>());
        });
        services.AddTransient<IViewFor<FileNamingViewModel>, FileNamingView>();

        services.AddTransient<CroppingViewModel>();
        services.AddTransient<IViewFor<CroppingViewModel>, CroppingView>();

        // Pagination view models, page views and spreads are all transient, so each pagination
        // screen builds its own set.
        services.AddTransient<PaginationViewModel>();
        services.AddTransient<IViewFor<PaginationViewModel>, PaginationView>();
        services.AddTransient<SinglePagesView>();
        services.AddTransient<BookletPagesView>();
        services.AddTransient<PageThumbnailViewModel>();
        services.AddTransient<PageThumbnailViewModelWithOverlays>();
        services.AddTransient<PageViewModel>();
        services.AddTransient<SinglePagesViewModel>();
        services.AddTransient<BookletPagesViewModel>();
        // Each resolve of IFile builds a new FileModel, and each PageModelWithIndex resolve a new
        // page model.
        services.AddTransient<rallezo.Services.FileNaming.Models.IFile, rallezo.Services.FileNaming.Models.FileModel>();
        services.AddTransient<rallezo.Services.FileNaming.Models.PageModelWithIndex>();
        // Each spread layout is its own transient class, registered next to a view with the same
        // base name.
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

        // Each dialog-style screen below is a transient view model paired with its view, so
        // opening one twice gives two independent instances.
        services.AddTransient<MissingWorkDetailsViewModel>();
        services.AddTransient<IViewFor<MissingWorkDetailsViewModel>, MissingWorkDetailsView>();

        services.AddTransient<ChooseImagePageSizeViewModel>();
        services.AddTransient<IViewFor<ChooseImagePageSizeViewModel>, ChooseImagePageSizeView>();

        services.AddTransient<ChoosePdfPagesViewModel>();
        services.AddTransient<IViewFor<ChoosePdfPagesViewModel>, ChoosePdfPagesView>();
    }

    /// <summary>
    /// Registers editor, printing, tacet, and canvas-object-related view models and views.
    /// </summary>
    private static void RegisterEditorViews(IServiceCollection services)
    {
        services.AddTransient<EditingViewModel>();
        services.AddTransient<IViewFor<EditingViewModel>, EditingView>();
        services.AddTransient<PrintingViewModel>();
        services.AddTransient<IViewFor<PrintingViewModel>, PrintingView>();

        services.AddTransient<TacetViewModel>();
        services.AddTransient<ExportViewModel>();
        services.AddTransient<IViewFor<ExportViewModel>, ExportView>();
        // The export service is registered here alongside its screen and is transient like the
        // screens.
        services.AddTransient<IExportService, ExportService>();
        services.AddTransient<IViewFor<TacetViewModel>, TacetView>();

        services.AddTransient<EditorViewModel>();
        services.AddTransient<IViewFor<EditorViewModel>, EditorView>();

        // Each canvas object kind registers the object, its view and, for most, a properties view.
        // All are transient, so every object placed on a page is a new instance.
        services.AddTransient<TextCanvasObject>();
        services.AddTransient<TextCanvasObjectView>();
        services.AddTransient<TextPropertiesView>();

        services.AddTransient<PartNumbersCanvasObject>();
        services.AddTransient<PartNumbersCanvasObjectView>();
        services.AddTransient<PartNumbersPropertiesView>();

        services.AddTransient<PageNumbersCanvasObject>();
        services.AddTransient<PageNumbersCanvasObjectView>();
        services.AddTransient<PageNumbersPropertiesView>();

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

        services.AddTransient<OvalCanvasObject>();
        services.AddTransient<OvalCanvasObjectView>();

        services.AddTransient<LineCanvasObject>();
        services.AddTransient<LineCanvasObjectView>();
        services.AddTransient<LinePropertiesView>();

        services.AddTransient<FreeformCanvasObject>();
        services.AddTransient<FreeformCanvasObjectView>();
        services.AddTransient<FreeformPropertiesView>();

        services.AddTransient<FreeformLineCanvasObject>();
        services.AddTransient<FreeformLineCanvasObjectView>();
        services.AddTransient<FreeformLinePropertiesView>();

        services.AddTransient<CutCanvasObject>();
        services.AddTransient<CutCanvasObjectView>();
        services.AddTransient<CutPropertiesView>();

        services.AddTransient<ExcerptCanvasObject>();
        services.AddTransient<ExcerptCanvasObjectView>();
        services.AddTransient<ExcerptPropertiesView>();

        // Maps each CanvasObjectType to a freshly resolved transient object; for example,
        // CanvasObjectType.Oval yields a new OvalCanvasObject on each call. A type with no arm,
        // including a newly added enum value, gets a TextCanvasObject, so a new kind needs both
        // its registrations above and an arm here.
        services.AddTransient<CanvasObjectFactory>(provider => new CanvasObjectFactory(type => type switch
        {
            CanvasObjectType.Text => provider.GetRequiredService<TextCanvasObject>(),
            CanvasObjectType.PartNumber => provider.GetRequiredService<PartNumbersCanvasObject>(),
            CanvasObjectType.PageNumber => provider.GetRequiredService<PageNumbersCanvasObject>(),
            CanvasObjectType.PartInstruments => provider.GetRequiredService<PartInstrumentsCanvasObject>(),
            CanvasObjectType.WorkDetails => provider.GetRequiredService<WorkDetailsCanvasObject>(),
            CanvasObjectType.Image => provider.GetRequiredService<ImageCanvasObject>(),
            CanvasObjectType.Rectangle => provider.GetRequiredService<RectangleCanvasObject>(),
            CanvasObjectType.Oval => provider.GetRequiredService<OvalCanvasObject>(),
            CanvasObjectType.Line => provider.GetRequiredService<LineCanvasObject>(),
            CanvasObjectType.Freeform => provider.GetRequiredService<FreeformCanvasObject>(),
            CanvasObjectType.Cut => provider.GetRequiredService<CutCanvasObject>(),
            CanvasObjectType.FreeformLine => provider.GetRequiredService<FreeformLineCanvasObject>(),
            CanvasObjectType.Excerpt => provider.GetRequiredService<ExcerptCanvasObject>(),
            _ => provider.GetRequiredService<TextCanvasObject>()
        }));
    }

    /// <summary>
    /// Registers settings-screen view models and views, including per-screen workspace bridges.
    /// </summary>
    private static void RegisterSettingsViews(IServiceCollection services)
    {
        // Settings view models are transient, so navigating to a settings screen again builds a
        // fresh view model.
        services.AddTransient<SectionNamingGroupsSettingsViewModel>();
        services.AddTransient<FileSettingsViewModel>();
        services.AddTransient<IViewFor<FileSettingsViewModel>, FileSettingsView>();
        services.AddTransient<ShorthandViewModel>();
        services.AddTransient<EnsembleSettingsViewModel>();
        services.AddTransient<IViewFor<EnsembleSettingsViewModel>, EnsembleSettingsView>();
        services.AddTransient<EnsembleSettingsEditViewModel>();
        services.AddTransient<IViewFor<EnsembleSettingsEditViewModel>, EnsembleSettingsEditView>();
        services.AddTransient<SectionSettingsViewModel>();
        services.AddTransient<IViewFor<SectionSettingsViewModel>, SectionSettingsView>();
        services.AddTransient<EditSectionViewModel>();
        services.AddTransient<IViewFor<EditSectionViewModel>, EditSectionView>();
        services.AddTransient<ApisSettingsViewModel>();
        services.AddTransient<IViewFor<ApisSettingsViewModel>, ApisSettingsView>();
        services.AddTransient<IQuickInstrumentationEditing, QuickInstrumentationEditing>();
        services.AddTransient<QuickInstrumentationSettingsEditViewModel>();
        services.AddTransient<IViewFor<QuickInstrumentationSettingsEditViewModel>, QuickInstrumentationSettingsEditView>();
        services.AddTransient<InstrumentationSettingsViewModel>();
        services.AddTransient<IViewFor<InstrumentationSettingsViewModel>, InstrumentationSettingsView>();
        services.AddTransient<PrintDefaultSettingsViewModel>();
        services.AddTransient<IViewFor<PrintDefaultSettingsViewModel>, PrintDefaultSettingsView>();
        services.AddTransient<PrinterSettingsViewModel>();
        services.AddTransient<IViewFor<PrinterSettingsViewModel>, PrinterSettingsView>();
        services.AddTransient<InstrumentSettingsViewModel>();
        services.AddTransient<IViewFor<InstrumentSettingsViewModel>, InstrumentSettingsView>();
        services.AddTransient<InstrumentSettingsEditViewModel>();
        services.AddTransient<IViewFor<InstrumentSettingsEditViewModel>, InstrumentSettingsEditView>();
        services.AddTransient<PageTemplateSettingsViewModel>();
        services.AddTransient<IViewFor<PageTemplateSettingsViewModel>, PageTemplateSettingsView>();

        // The template editor gets its own independent working set, shared between the settings
        // view model and the editor it hosts.
        services.AddTransient(provider =>
        {
            var workspaceFactory = provider.GetRequiredService<IFilesContextFactory>();
            // Each PageTemplateSettingsEditViewModel gets a new independent set, so two template
            // editors never share files with each other or with the shared working set.
            var templateWorkspace = workspaceFactory.CreateIndependent();
            // Built directly instead of resolving the registered EditorViewModel, because the
            // container would not hand it templateWorkspace. Its other arguments are resolved with
            // their normal lifetimes.
            var context = new EditorViewModel(
                templateWorkspace,
                provider.GetRequiredService<CanvasObjectFactory>(),
                provider,
                provider.GetRequiredService<IFontService>(),
                provider.GetRequiredService<IFileService>(),
                provider.GetRequiredService<TranslationSource>(),
                provider.GetRequiredService<IPdfDrawingService>(),
                provider.GetRequiredService<RulerPreferences>());
            // The same templateWorkspace and the editor built above are both passed, which ties
            // the settings screen to the editor it hosts. The service type of this registration is
            // inferred from the lambda's return type, PageTemplateSettingsEditViewModel.
            return new PageTemplateSettingsEditViewModel(
                templateWorkspace,
                context,
                provider,
                provider.GetRequiredService<IFileService>(),
                provider.GetRequiredService<IPdfDrawingService>(),
                provider.GetRequiredService<IEditorService>(),
                provider.GetRequiredService<ISettingsService>(),
                provider.GetRequiredService<IPdfDocumentService>(),
                provider.GetRequiredService<IPdfInitialisationService>(),
                provider.GetRequiredService<TranslationSource>());
        });
        services.AddTransient<IViewFor<PageTemplateSettingsEditViewModel>, PageTemplateSettingsEditView>();
        services.AddTransient<PaginationSettingsViewModel>();
        services.AddTransient<IViewFor<PaginationSettingsViewModel>, PaginationSettingsView>();
        // Import preview pieces are transient, so every tree node, plan item, issue and field
        // change resolved is a new instance.
        services.AddTransient<SettingsImportFieldChangeViewModel>();
        services.AddTransient<SettingsImportPlanDomainViewModel>();
        services.AddTransient<SettingsImportPlanItemViewModel>();
        services.AddTransient<SettingsImportPreviewIssueViewModel>();
        services.AddTransient<SettingsImportPreviewViewModel>();
        services.AddTransient<SettingsImportTreeNodeViewModel>();
        services.AddTransient<SettingsTransferViewModel>();
    }

    /// <summary>
    /// Registers dialog view models and views.
    /// </summary>
    private static void RegisterDialogViews(IServiceCollection services)
    {
        // The diagnostics dialog is transient and paired with its view like the other screens.
        services.AddTransient<SendDiagnosticsDialogViewModel>();
        services.AddTransient<IViewFor<SendDiagnosticsDialogViewModel>, SendDiagnosticsDialogView>();
    }

    /// <summary>
    /// Registers Refit-generated HTTP clients for the OrchestrateLTK API.
    /// </summary>
    private static void RegisterRefitClients(IServiceCollection services)
    {
        // Each client is a generated Refit interface backed by IHttpClientFactory. The
        // ConfigureHttpClient hook runs whenever a new HttpClient is created for a client. All
        // eight clients share ConfigureApiHttpClient, so they all call the same base address.
        services.AddRefitGeneratedClient<IUserApi>()
            .ConfigureHttpClient(ConfigureApiHttpClient);

        services.AddRefitGeneratedClient<ILicenseApi>()
            .ConfigureHttpClient(ConfigureApiHttpClient);

        services.AddRefitGeneratedClient<IMicrosoftStoreApi>()
            .ConfigureHttpClient(ConfigureApiHttpClient);

        // Products.
        services.AddRefitGeneratedClient<IProductsApi>()
            .ConfigureHttpClient(ConfigureApiHttpClient);

        // The Paddle billing endpoints.
        services.AddRefitGeneratedClient<IBillingManagementApi>()
            .ConfigureHttpClient(ConfigureApiHttpClient);

        // Paddle checkout.
        services.AddRefitGeneratedClient<IPaddleCheckoutApi>()
            .ConfigureHttpClient(ConfigureApiHttpClient);

        // The licence signing keys.
        services.AddRefitGeneratedClient<ILicenseJwksApi>()
            .ConfigureHttpClient(ConfigureApiHttpClient);

        // The user's device list.
        services.AddRefitGeneratedClient<IUserDevicesApi>()
            .ConfigureHttpClient(ConfigureApiHttpClient);
    }
    
    /// <summary>
    /// Sets the base address of every API client from AppSettings. It relies on the PostConfigure
    /// step in RegisterConfiguration to have replaced a missing or malformed ApiBaseUrl before this
    /// runs.
    /// </summary>
    private static void ConfigureApiHttpClient(IServiceProvider provider, HttpClient httpClient)
    {
        // IOptions builds its value once and then caches it, so an edit to ApiBaseUrl in
        // appsettings.json after first use reaches no client, including ones created later.
        var settings = provider.GetRequiredService<IOptions<AppSettings>>().Value;

        // new Uri throws UriFormatException for a value that is not an absolute address, and that
        // would surface when the client's HttpClient is created.
        httpClient.BaseAddress = new Uri(settings.ApiBaseUrl);
    }

    #region Public Methods

    /// <summary>
    /// Configures NLog file logging (main log + print diagnostics).
    /// </summary>
    public static void ConfigureNLog()
    {
        // Builds a fresh configuration on each call, so calling this again replaces every target
        // and rule rather than adding to them.
        var configuration = new LoggingConfiguration();
        // The main log rolls over weekly on Monday and keeps at most seven archives, each named
        // with a dash and the archive date in year-month-day form. With KeepFileOpen false the
        // file is opened for each write batch, and CreateDirs creates the folder when it is
        // missing. Each line holds the time, the upper-case level, the logger name and the message
        // separated by pipes, followed by the exception text if there is one.
        var fileTarget = new FileTarget("appFile")
        {
            FileName = Paths.Logs,
            ArchiveFileName = Paths.Logs,
            ArchiveEvery = FileArchivePeriod.Monday,
            ArchiveSuffixFormat = "-{1:yyyy-MM-dd}",
            MaxArchiveFiles = 7,
            KeepFileOpen = false,
            CreateDirs = true,
            Encoding = Encoding.UTF8,
            Layout = "${longdate}|${uppercase:${level}}|${logger}|${message} ${exception:format=tostring}",
        };
        // The async wrapper queues events and writes them on a background thread, so logging calls
        // don't wait on the disk. Queued entries are written only when the queue drains or is
        // flushed, for example by LogManager.Flush or Shutdown.
        var asyncTargetWrapper = new AsyncTargetWrapper(fileTarget)
        {
            Name = "asyncAppFile"
        };

        // Each print-diagnostics event becomes one JSON object. The event's structured properties
        // and those of any active scope are added as further attributes next to the five fixed
        // ones.
        var jsonLayout = new JsonLayout
        {
            IncludeEventProperties = true,
            IncludeScopeProperties = true,
        };
        // The o format is the round-trip form, so timestamps keep full precision and their offset.
        jsonLayout.Attributes.Add(new JsonAttribute("timestamp", "${date:format=o}"));
        jsonLayout.Attributes.Add(new JsonAttribute("level", "${level:uppercase=true}"));
        jsonLayout.Attributes.Add(new JsonAttribute("logger", "${logger}"));
        jsonLayout.Attributes.Add(new JsonAttribute("message", "${message}"));
        jsonLayout.Attributes.Add(new JsonAttribute("exception", "${exception:format=tostring}"));

        // Uses the same rotation settings as the main file, so both logs age alike; only the path
        // and the JSON layout differ.
        var printDiagnosticsTarget = new FileTarget("printDiagnosticsFile")
        {
            FileName = Paths.PrintDiagnosticsLogs,
            ArchiveFileName = Paths.PrintDiagnosticsLogs,
            ArchiveEvery = FileArchivePeriod.Monday,
            ArchiveSuffixFormat = "-{1:yyyy-MM-dd}",
            MaxArchiveFiles = 7,
            KeepFileOpen = false,
            CreateDirs = true,
            Encoding = Encoding.UTF8,
            Layout = jsonLayout,
        };
        // Wrapped the same way as the main file, so print diagnostics are also written off the
        // calling thread.
        var asyncPrintDiagnosticsTarget = new AsyncTargetWrapper(printDiagnosticsTarget)
        {
            Name = "asyncPrintDiagnosticsFile"
        };

        // Route the print diagnostics logger category only to its async JSON file (Final stops
        // further matching), so it never mixes into the main log.
        configuration.AddTarget(asyncTargetWrapper);
        // Both async wrappers are registered; the file targets themselves are reached only through
        // them.
        configuration.AddTarget(asyncPrintDiagnosticsTarget);
        // An Info or Warn event from Printing.Diagnostics.Queue matches this rule, goes to the
        // JSON file and stops there. A Debug event from that logger matches neither rule and is
        // dropped. An Error from any other logger skips this rule and goes to the main log. This
        // rule must stay ahead of the catch-all, because Final only stops the rules after it.
        configuration.LoggingRules.Add(new LoggingRule(
            "Printing.Diagnostics*",
            LogLevel.Info,
            asyncPrintDiagnosticsTarget)
        { Final = true });
        // Other warnings and above go to the main log.
        configuration.LoggingRules.Add(new LoggingRule("*", LogLevel.Warn, asyncTargetWrapper));
        // Assigning the configuration activates the targets at once and reconfigures loggers
        // obtained earlier, such as the static logger used for the AppSettings warning.
        LogManager.Configuration = configuration;
    }

    #endregion
}
