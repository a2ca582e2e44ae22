using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reactive.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using rallezo.ViewModels;
using rallezo.ViewModels.Navigation;
using rallezo.Views;
using Xunit;
using RxVoid = ReactiveUI.Primitives.RxVoid;

[assembly: AvaloniaTestApplication(typeof(rallezo.Tests.App.ProgramUnderTest))]
// One program, started once, on one UI thread for every test: ReactiveUI's main-thread scheduler is bound to the first dispatcher.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// Tests of different classes would otherwise take turns on that one UI thread at each await, sharing its window.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace rallezo.Tests.App;

/// <summary>
/// The program as Program.Main builds it - its own builder, container and start sequence - on the headless
/// platform, over an app-data folder of its own and the account server stand-in on a free loopback port.
/// </summary>
public static class ProgramUnderTest
{
    /// <summary>Where the program keeps its database, logs, licence and sign-in files for this run.</summary>
    public static string AppData { get; } = Directory.CreateTempSubdirectory("rallezo-app-").FullName;

    public static string AccountServerUrl { get; } = $"http://127.0.0.1:{FreePort()}";

    private static Task<MainWindow>? _started;

    public static AppBuilder BuildAvaloniaApp()
    {
        // Read as the container is built: the app's Paths (ApplicationData is XDG_CONFIG_HOME here) and its API base.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Environment.SetEnvironmentVariable("RALLEZO_AppSettings__ApiBaseUrl", AccountServerUrl);

        // As Main does after setting up: the app is handed the container ReactiveUI built. Drawing and fonts stay the
        // program's own (Skia, the system's fonts), so text is laid out and printed as the program does it.
        var builder = Program.BuildAvaloniaApp()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .AfterSetup(builder => ((rallezo.App)builder.Instance!).SetServiceProvider(Program.ServiceProvider!));

        // Main sets the app up with a classic desktop lifetime, whose main window the program's dialogs show over; the
        // headless session sets the app up itself, so the lifetime is handed over as SetupWithLifetime hands it.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime());
        return builder;
    }

    public static rallezo.App Current => (rallezo.App)Application.Current!;

    /// <summary>The program's start sequence, run once on the UI thread, to its main window.</summary>
    public static Task<MainWindow> StartedAsync() => _started ??= Program.StartAsync(Current, new CancellationTokenSource());

    /// <summary>
    /// Shows the tools in the program's own window as the licensed route shows them (the main navigation initialised,
    /// then made the host's content); the licence check itself is not passed.
    /// </summary>
    public static async Task<MainNavigationViewModel> ShowToolsAsync()
    {
        var window = await StartedAsync();
        var host = (MainNavigationHostViewModel)((MainWindowViewModel)window.DataContext!).ContentViewModel!;
        await host.MainNavigationViewModel.Initialize();
        host.ContentViewModel = host.MainNavigationViewModel;
        window.UpdateLayout();
        return host.MainNavigationViewModel;
    }

    /// <summary>Starts the account server stand-in, built beside the tests' project, on <see cref="AccountServerUrl"/> or <paramref name="url"/>.</summary>
    public static Task<Process> StartAccountServerAsync(string? url = null) => StartStandInAsync("AccountServer", url ?? AccountServerUrl);

    /// <summary>Starts the stand-in server named <paramref name="name"/>, built beside the tests' project, on <paramref name="url"/>, once it answers there.</summary>
    public static async Task<Process> StartStandInAsync(string name, string url)
    {
        var assembly = typeof(ProgramUnderTest).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == name).Value!;
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
        info.ArgumentList.Add(assembly);
        info.ArgumentList.Add("--urls");
        info.ArgumentList.Add(url);
        var server = Process.Start(info)!;
        server.OutputDataReceived += (_, _) => { };
        server.BeginOutputReadLine();

        // Any answer, even "not found", says that the server listens.
        using var http = new HttpClient();
        for (var tries = 0; ; tries++)
        {
            try
            {
                await http.GetAsync(url);
                return server;
            }
            catch (HttpRequestException) when (tries < 150 && !server.HasExited)
            {
                await Task.Delay(200);
            }
        }
    }

    /// <summary>Runs a command that asks for a dialog, fills the dialog in and presses its primary button.</summary>
    public static async Task InDialogAsync<TDialog>(IObservable<RxVoid> command, Action<TDialog> fill)
    {
        var window = await ProgramUnderTest.StartedAsync();
        var done = command.ToTask();
        await ProgramUnderTest.WaitUntil(() => window.GetVisualDescendants().OfType<FAContentDialog>().Any());
        var dialog = window.GetVisualDescendants().OfType<FAContentDialog>().Single();
        fill((TDialog)((Control)dialog.Content!).DataContext!);
        window.UpdateLayout();
        var primary = dialog.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PrimaryButton");
        Assert.True(primary.IsEffectivelyEnabled);
        primary.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await done;
    }

    /// <summary>Waits, letting the UI thread run, until <paramref name="done"/> holds.</summary>
    public static async Task WaitUntil(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddMinutes(1);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(50);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
