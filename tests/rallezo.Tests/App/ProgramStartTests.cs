/*
 * Two headless Avalonia tests that start the program through ProgramUnderTest and reach its
 * services through the shared Container. The first checks where the database lives, that
 * migrations and ensembles are in place, that the window shows the home view, and that a PDF
 * worker answers requests. The second signs in against a separately started account server
 * process, fills in the profile, reaches purchasing, then signs out. The finally block always
 * stops that server process.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Domain;
using rallezo.Services.Auth;
using rallezo.Services.Ensembles;
using rallezo.Services.Exceptions;
using rallezo.Services.Pdf;
using rallezo.Shared.Requests;
using rallezo.ViewModels;
using rallezo.ViewModels.Account;
using rallezo.ViewModels.Home;
using rallezo.ViewModels.Navigation;
using rallezo.Views;
using rallezo.Views.Home;
using rallezo.Views.Navigation;
using ReactiveUI;
using System.Reactive.Linq;
using Xunit;

namespace rallezo.Tests.App;

public sealed class ProgramStartTests
{
    /// <summary>
    /// Evaluated on each access, so it follows whichever program instance ProgramUnderTest.Current
    /// holds at that moment.
    /// </summary>
    private static IServiceProvider Container => ProgramUnderTest.Current.Container;

    [AvaloniaFact]
    public async Task The_program_starts_to_its_sign_in_over_a_migrated_database_with_a_pdf_worker()
    {
        var window = await ProgramUnderTest.StartedAsync();

        // The database path must lie under the test's own app-data folder.
        Assert.StartsWith(ProgramUnderTest.AppData, Paths.Database);
        // A fresh context from the factory, disposed after the check; no pending migrations means
        // start-up applied them all.
        await using (var db = await Container.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync())
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
        Assert.NotEmpty(await Container.GetRequiredService<IEnsembleService>().GetEnsemblesAsync());

        Assert.True(window.IsVisible);
        var host = Assert.IsType<MainNavigationHostViewModel>(Assert.IsType<MainWindowViewModel>(window.DataContext).ContentViewModel);
        Assert.IsType<HomeViewModel>(host.ContentViewModel);
        // Forces a layout pass so the home view is in the visual tree before it is searched.
        window.UpdateLayout();
        Assert.Single(window.GetVisualDescendants().OfType<HomeView>());

        // Only a running worker can say that the file it was asked for isn't there.
        var pool = Container.GetRequiredService<IPdfWorkerPoolService>();
        await Assert.ThrowsAsync<FileMissingServiceException>(() => pool.QueueRequestAsync(
            new RenderPageRequest { FilePath = Path.Join(ProgramUnderTest.AppData, "missing.pdf"), PageIndex = 0, Scale = 1 }));
    }

    [AvaloniaFact]
    public async Task Signing_in_with_the_licence_refused_leads_through_the_profile_to_purchasing_and_signing_out_home()
    {
        var window = await ProgramUnderTest.StartedAsync();
        // The server is an operating-system process; the finally block below shuts it down whether
        // or not the test passes.
        using var server = await ProgramUnderTest.StartAccountServerAsync();
        try
        {
            var host = (MainNavigationHostViewModel)((MainWindowViewModel)window.DataContext!).ContentViewModel!;

            // Navigation completes asynchronously after the command returns, so each later step
            // polls with WaitUntil instead of asserting at once.
            await host.HomeViewModel.LoginWithMicrosoftCommand.Execute();
            // A first sign-in has no profile yet at the account server.
            await ProgramUnderTest.WaitUntil(() => host.ContentViewModel is SingleTabNavigationViewModel<UserProfileViewModel>);
            var profile = (UserProfileViewModel)((SingleTabNavigationViewModel<UserProfileViewModel>)host.ContentViewModel).SelectedTabViewModel!;
            profile.LastName = "Tester";
            profile.Company = "Orchestra";
            await profile.SaveCommand.Execute();

            await ProgramUnderTest.WaitUntil(() => host.ContentViewModel is PurchasingViewModel);
            Assert.NotEmpty(((PurchasingViewModel)host.ContentViewModel).SubscriptionProducts);

            // Signing out forgets the account and goes back to the sign-in page.
            ((MainWindowViewModel)window.DataContext!).SignOutCommand.Execute(null);
            await ProgramUnderTest.WaitUntil(() => host.ContentViewModel is HomeViewModel);
            // A failed silent token request shows that no cached account remains.
            Assert.True((await Container.GetRequiredService<IAuthService>().GetAccessTokenWithMicrosoftSilentAsync()).IsFailure);
        }
        finally
        {
            // Kill(true) also ends any child processes, and the wait lets the exit finish before
            // the test ends.
            server.Kill(true);
            await server.WaitForExitAsync();
        }
    }
}
