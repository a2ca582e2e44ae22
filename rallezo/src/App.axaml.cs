/*
 * Holds the application's one service container and gives the rest of the app static lookups into
 * it through the current Avalonia application. Program sets the container once through
 * SetServiceProvider, which also logs unobserved task exceptions and binds the native menu's first
 * item to a translation. Database startup then runs through MigrateDatabaseAsync. Only after that
 * finishes and Program has given the lifetime its main window does Avalonia's base
 * framework-initialization step run, at most once, guarded by a flag. Resolving services before the container is set throws, except through TryGetService, which
 * returns null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using FluentAvalonia.Styling;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using rallezo.Infrastructure.Helpers;
using rallezo.Lang;
using rallezo.Utilities;
using rallezo.Services.Pdf;
using rallezo.Services.Settings;
using rallezo.ViewModels;

namespace rallezo;

public class App : Application
{
    /// <summary>
    /// Set by CompleteFrameworkInitialization so the base step runs at most once, even if it is
    /// called again.
    /// </summary>
    private bool _frameworkInitializationCompleted;

    /// <summary>
    /// Null until SetServiceProvider runs, despite the non-null declaration. The null! initializer
    /// is what lets SetServiceProvider and EnsureServiceProviderHasBeenSet detect the unset state.
    /// </summary>
    public IServiceProvider Container { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Because this override is empty, Avalonia's own call during setup does nothing;
    /// CompleteFrameworkInitialization runs the base later.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Database startup happens in AppMain. Defer work that touches the main
        // window until both startup and Avalonia framework initialization are
        // complete.
    }

    public void SetServiceProvider(IServiceProvider serviceProvider)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);

        // A second call throws, so the unobserved-task handler below is subscribed only once per
        // process.
        if (Container is not null)
        {
            throw new InvalidOperationException("The application's service provider has already been set.");
        }

        Container = serviceProvider;
        var logger = Container.GetRequiredService<ILogger<App>>();

        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            logger.LogError(eventArgs.Exception, "An unhandled task exception occurred.");
        };

        TranslateNativeMenu();
    }

    private void TranslateNativeMenu()
    {
        // Both lookups allow for absence: with no TranslationSource registered or no native menu,
        // the menu keeps its static text.
        var translationSource = Container.GetService<TranslationSource>();
        if (translationSource is null) return;

        var nativeMenu = NativeMenu.GetMenu(this);
        if (nativeMenu is null) return;

        // NativeMenu uses NSMenuItem, which ignores DynamicResource bindings.
        // Bind each top-level item directly via [Key] so the indexer returns a
        // live Binding that raises PropertyChanged when the language changes.
        var firstTopLevel = nativeMenu.Items.OfType<NativeMenuItem>().FirstOrDefault();
        // Only the first top-level item is bound, to the About key; any other items keep their
        // static headers.
        firstTopLevel?.Bind(NativeMenuItem.HeaderProperty, new ReflectionBinding("[About]") { Source = translationSource, Mode = BindingMode.OneWay });
    }

    public static T GetService<T>() where T : class
    {
        if (Current is not App appInstance)
        {
            throw new InvalidOperationException("The current Avalonia application is not an rallezo App instance.");
        }

        return appInstance.Container.GetRequiredService<T>();
    }

    public static T? TryGetService<T>() where T : class
    {
        if (Current is not App appInstance)
        {
            return null;
        }

        // The null-conditional covers a call made before SetServiceProvider, so this returns null
        // instead of throwing; an unregistered service also gives null.
        return appInstance.Container?.GetService<T>();
    }

    /// <summary>
    /// Whether the current UI language is written right to left; false before the container is
    /// set.
    /// </summary>
    public static bool IsLanguageRightToLeft() =>
        TryGetService<TranslationSource>()?.CurrentCulture.TextInfo.IsRightToLeft == true;

    public static object GetService(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);

        if (Current is not App appInstance)
        {
            throw new InvalidOperationException("The current Avalonia application is not an rallezo App instance.");
        }

        return appInstance.Container.GetRequiredService(type);
    }

    public async Task MigrateDatabaseAsync()
    {
        EnsureServiceProviderHasBeenSet();

        var startup = Container.GetRequiredService<DatabaseStartupService>();
        // The startup service runs on the thread pool, off the calling thread. Its exceptions
        // surface through this await.
        await Task.Run(() => startup.RunAsync());
    }

    public Task MigrateDatabase(IServiceProvider serviceProvider)
    {
        ArgumentNullException.ThrowIfNull(serviceProvider);

        // Migration must use the same container the app resolves from; any other instance throws
        // before any work starts.
        if (!ReferenceEquals(Container, serviceProvider))
        {
            throw new InvalidOperationException("MigrateDatabase must use the application's registered service provider.");
        }

        return MigrateDatabaseAsync();
    }

    #region Menu Events

    public void About_Click(object? sender, EventArgs e)
    {
        // Opens an external link instead when there is no main window, its DataContext is not a
        // MainWindowViewModel, or the command cannot run.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow.DataContext: MainWindowViewModel vm }
            && vm.AboutCommand.CanExecute(null))
            vm.AboutCommand.Execute(null);
        else
            LinkHelper.TryOpenLink("https://www.vendor-app.example");
    }

    #endregion

    internal void CompleteFrameworkInitialization()
    {
        if (_frameworkInitializationCompleted)
        {
            return;
        }

        _frameworkInitializationCompleted = true;
        base.OnFrameworkInitializationCompleted();
    }

    private void EnsureServiceProviderHasBeenSet()
    {
        if (Container is null)
        {
            throw new InvalidOperationException("The application's service provider has not been configured. Call SetServiceProvider from Program.cs before accessing services.");
        }
    }
}
