using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Avalonia.Headless.XUnit;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Interactions;
using rallezo.Services.Helpers;
using rallezo.Services.License;
using rallezo.Services.User;
using rallezo.ViewModels;
using rallezo.ViewModels.Account;
using rallezo.ViewModels.Home;
using rallezo.ViewModels.Navigation;
using rallezo.Views.Account;
using Avalonia.VisualTree;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using System.Reactive.Linq;
using Xunit;

namespace rallezo.Tests.App;

/// <summary>The dialogs the program asks for while it is held, each answered with <paramref name="answer"/>.</summary>
internal sealed class Dialogs : IDisposable
{
    private readonly IDisposable _handler;
    public List<ContentDialogParamsModel<string>> Shown { get; } = [];

    public Dialogs(FAContentDialogResult answer = FAContentDialogResult.Primary) =>
        _handler = Interactions.Interactions.ShowContentDialog.RegisterHandler(context =>
        {
            Shown.Add(context.Input);
            context.SetOutput(answer);
        });

    public IEnumerable<string> Texts => Shown.Select(d => d.Content);

    public void Dispose() => _handler.Dispose();
}

/// <summary>The account server stand-in and a user signed in to it through the program's own screens.</summary>
internal sealed class SignedIn : IAsyncDisposable
{
    private readonly Process _server;

    private SignedIn(Process server, MainWindowViewModel window)
    {
        _server = server;
        Window = window;
        Host = (MainNavigationHostViewModel)window.ContentViewModel;
    }

    public MainWindowViewModel Window { get; }
    public MainNavigationHostViewModel Host { get; }

    /// <summary>
    /// Starts the server (on <paramref name="serverUrl"/> when something else answers the program's address), signs in
    /// from Home, fills the first-run profile, and waits for the purchase page the refused licence leads to.
    /// </summary>
    public static async Task<SignedIn> StartAsync(string? serverUrl = null)
    {
        var window = (MainWindowViewModel)(await ProgramUnderTest.StartedAsync()).DataContext!;
        var signedIn = new SignedIn(await ProgramUnderTest.StartAccountServerAsync(serverUrl), window);
        await signedIn.SignInAsync();
        return signedIn;
    }

    public async Task SignInAsync()
    {
        var host = Host;
        await host.HomeViewModel.LoginWithMicrosoftCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => host.ContentViewModel is SingleTabNavigationViewModel<UserProfileViewModel> or PurchasingViewModel);
        if (host.ContentViewModel is SingleTabNavigationViewModel<UserProfileViewModel> { SelectedTabViewModel: UserProfileViewModel profile })
        {
            profile.LastName = "Tester";
            profile.Company = "Orchestra";
            await profile.SaveCommand.Execute();
        }
        await ProgramUnderTest.WaitUntil(() => host.ContentViewModel is PurchasingViewModel);
    }

    /// <summary>The account area, opened from the tools as their footer opens it.</summary>
    public async Task<AccountNavigationViewModel> OpenAccountAsync()
    {
        var tools = await ProgramUnderTest.ShowToolsAsync();
        tools.OpenAccountsCommand.Execute("UserProfile").Subscribe();
        await ProgramUnderTest.WaitUntil(() => Window.ContentViewModel is AccountNavigationHostViewModel);
        return ((AccountNavigationHostViewModel)Window.ContentViewModel).AccountNavigationViewModel;
    }

    /// <summary>Signs out (back at Home, as the other tests expect) and stops the server.</summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (ProgramUnderTest.Current.Container.GetRequiredService<IUserSessionContext>().IsLoggedIn)
            {
                Window.SignOutCommand.Execute(null);
                await ProgramUnderTest.WaitUntil(() => Window.ContentViewModel == Host && Host.ContentViewModel is HomeViewModel);
            }
        }
        finally
        {
            _server.Kill(true);
            await _server.WaitForExitAsync();
        }
    }
}

/// <summary>
/// Answers at the program's account server address for a server behind it, passing every request on, except that
/// while <see cref="LicenceDown"/> the licence endpoints (licence refresh, signing keys) answer 503.
/// </summary>
internal sealed class LicenceOutage : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly HttpClient _client = new();
    private readonly string _server;

    public LicenceOutage(string server)
    {
        _server = server;
        _listener.Prefixes.Add(ProgramUnderTest.AccountServerUrl + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public bool LicenceDown { get; set; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => PassOnAsync(context));
        }
    }

    private async Task PassOnAsync(HttpListenerContext context)
    {
        using var answer = context.Response;
        var asked = context.Request;
        if (LicenceDown && (asked.Url!.AbsolutePath.StartsWith("/api/license") || asked.Url.AbsolutePath.EndsWith("jwks.json")))
        {
            answer.StatusCode = 503;
            return;
        }

        using var request = new HttpRequestMessage(new HttpMethod(asked.HttpMethod), _server + asked.Url!.PathAndQuery);
        if (asked.HasEntityBody)
        {
            request.Content = new StreamContent(asked.InputStream);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(asked.ContentType!);
        }
        if (asked.Headers["Authorization"] is { } authorization)
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        using var response = await _client.SendAsync(request);
        answer.StatusCode = (int)response.StatusCode;
        answer.ContentType = response.Content.Headers.ContentType?.ToString();
        await response.Content.CopyToAsync(answer.OutputStream);
    }

    public void Dispose()
    {
        _listener.Stop();
        _client.Dispose();
    }
}

public sealed class AccountTests
{
    private static IServiceProvider Container => ProgramUnderTest.Current.Container;

    [AvaloniaFact]
    public async Task Starting_again_signed_in_routes_past_the_tools_to_purchasing_or_the_licence_check_page_whose_retry_evaluates_again()
    {
        var server = $"http://127.0.0.1:{ProgramUnderTest.FreePort()}";
        using var outage = new LicenceOutage(server);
        await using var signedIn = await SignedIn.StartAsync(server);
        var host = signedIn.Host;
        var first = host.ContentViewModel;

        // The cached user has no stored licence (offline: Home) and the licence server refuses one (online: purchasing).
        await host.Initialize();
        Assert.IsType<PurchasingViewModel>(host.ContentViewModel);
        Assert.NotSame(first, host.ContentViewModel);

        // With the licence server down, a stored licence that no kept signing key vouches for is taken neither
        // offline nor online: the licence check page stands in place of the tools.
        outage.LicenceDown = true;
        await Container.GetRequiredService<ILicenseTokenStore>().SaveAsync("not-a-licence", DateTime.UtcNow.AddDays(1));
        await host.Initialize();
        var failed = Assert.IsType<LicenseCheckFailedViewModel>(host.ContentViewModel);

        // Retry asks the licence server again, which is back and refuses.
        outage.LicenceDown = false;
        await failed.RetryCommand.Execute();
        Assert.IsType<PurchasingViewModel>(host.ContentViewModel);
    }

    [AvaloniaFact]
    public async Task A_plan_under_one_unit_of_currency_is_shown_at_its_price_per_billing_period_not_as_free()
    {
        // The stand-in lists its plan at the price its settings give, read when it starts.
        Environment.SetEnvironmentVariable("Plan__Price", "0.99");
        SignedIn started;
        try
        {
            started = await SignedIn.StartAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("Plan__Price", null);
        }
        await using var signedIn = started;

        var plan = Assert.Single(((PurchasingViewModel)signedIn.Host.ContentViewModel).SubscriptionProducts);
        var (_, currency) = LocaleHelper.GetCountryAndCurrency();
        Assert.Equal($"Subscription price: 0.99 {currency}, Month", plan.Price);
    }

    [AvaloniaFact]
    public async Task Subscribing_creates_the_checkout_and_with_no_link_handler_the_program_says_it_could_not_open_it()
    {
        await using var signedIn = await SignedIn.StartAsync();
        var purchasing = (PurchasingViewModel)signedIn.Host.ContentViewModel;
        var plan = Assert.Single(purchasing.SubscriptionProducts);
        Assert.Null(plan.CurrentEntitlementId);

        using var dialogs = new Dialogs();
        await WithNoLinkHandler(() => purchasing.PurchasePlanCommand.Execute(plan.ProductId).ToTask());

        Assert.Equal("CheckOutOpenFailed", Assert.Single(dialogs.Texts));
        // The checkout was created at the server: the plan now has the entitlement it opened.
        await purchasing.InitialiseAsync();
        Assert.NotNull(Assert.Single(purchasing.SubscriptionProducts).CurrentEntitlementId);
    }

    [AvaloniaFact]
    public async Task The_account_area_edits_the_profile_lists_the_plans_and_hands_the_billing_link_on()
    {
        await using var signedIn = await SignedIn.StartAsync();
        var account = await signedIn.OpenAccountAsync();
        var window = await ProgramUnderTest.StartedAsync();
        window.UpdateLayout();
        Assert.Single(window.GetVisualDescendants().OfType<UserProfileView>());

        var profile = Assert.IsType<UserProfileViewModel>(account.SelectedTabViewModel);
        Assert.Equal("Tester", profile.LastName);
        profile.LastName = " ";
        Assert.False(await profile.SaveCommand.CanExecute.FirstAsync());
        Assert.Contains("Required", profile.ValidationContext.Text);
        profile.LastName = "Player";
        using var dialogs = new Dialogs();
        await profile.SaveCommand.Execute();
        Assert.Equal("User profile updated", Assert.Single(dialogs.Texts));
        Assert.Equal("Player", Container.GetRequiredService<IUserSessionContext>().CurrentUser!.LastName);

        var plans = account.TabViewModels.OfType<PurchasingViewModel>().Single();
        var plan = Assert.Single(plans.SubscriptionProducts);
        await WithNoLinkHandler(() => plans.PurchasePlanCommand.Execute(plan.ProductId).ToTask());
        await plans.InitialiseAsync();
        var entitlement = Assert.Single(plans.SubscriptionProducts).CurrentEntitlementId;

        // The server's billing link reaches the link handler; with none, the program names the link it couldn't open.
        dialogs.Shown.Clear();
        await WithNoLinkHandler(() => plans.OpenBillingManagementCommand.Execute(entitlement).ToTask());
        Assert.Equal($"Unable to open link: {ProgramUnderTest.AccountServerUrl}/billing/{entitlement}", Assert.Single(dialogs.Texts));

        account.CloseCommand.Execute().Subscribe();
        await ProgramUnderTest.WaitUntil(() => signedIn.Window.ContentViewModel == signedIn.Host);
    }

    [AvaloniaFact]
    public async Task Deactivating_this_machine_signs_out_and_refuses_it_until_it_is_reactivated()
    {
        await using var signedIn = await SignedIn.StartAsync();
        var devices = (await signedIn.OpenAccountAsync()).TabViewModels.OfType<UserDevicesViewModel>().Single();
        var thisMachine = await Container.GetRequiredService<IDeviceIdStore>().GetOrCreateAsync();
        var device = Assert.Single(devices.Devices, d => d.DeviceId == thisMachine);
        Assert.False(device.IsRevoked);

        using var dialogs = new Dialogs();
        await devices.ToggleDeviceActiveCommand.Execute(device);
        await ProgramUnderTest.WaitUntil(() => signedIn.Host.ContentViewModel is HomeViewModel);
        Assert.False(Container.GetRequiredService<IUserSessionContext>().IsLoggedIn);

        // Signing in again, the licence server refuses this machine, and says so.
        dialogs.Shown.Clear();
        await signedIn.SignInAsync();
        Assert.Equal("Device permission revoked", Assert.Single(dialogs.Texts));

        devices = (await signedIn.OpenAccountAsync()).TabViewModels.OfType<UserDevicesViewModel>().Single();
        device = Assert.Single(devices.Devices, d => d.DeviceId == thisMachine);
        Assert.True(device.IsRevoked);
        await devices.ToggleDeviceActiveCommand.Execute(device);
        Assert.False(Assert.Single(devices.Devices, d => d.DeviceId == thisMachine).IsRevoked);
    }

    /// <summary>Runs <paramref name="action"/> with nothing on PATH to open links with.</summary>
    private static async Task WithNoLinkHandler(Func<Task> action)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        var empty = Directory.CreateTempSubdirectory("no-link-handler-");
        Environment.SetEnvironmentVariable("PATH", empty.FullName);
        try
        {
            await action();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            empty.Delete();
        }
    }
}
