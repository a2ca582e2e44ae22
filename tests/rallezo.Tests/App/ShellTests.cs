/*
 * Headless Avalonia tests drive the program's main window through its shell: the about dialog,
 * sending diagnostics, the title bar's language, theme and ensemble menus, undo and redo keys, and
 * what the program tells the user when an error reaches no handler or the PDF workers give up.
 * Every test works on the one shared program from ProgramUnderTest and takes services from its
 * container, so tests that change settings or what is shown put them back in finally blocks for
 * the tests that run after. Nothing is assumed to happen at once: ProgramUnderTest.WaitUntil polls
 * UI state, SettingIsAsync polls saved settings, and OpenDialogAsync polls the visual tree until a
 * ContentDialog appears.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Avalonia.LogicalTree;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using rallezo.Controls;
using rallezo.Domain.Entities;
using rallezo.Lang;
using rallezo.Services.Ensembles;
using rallezo.Services.Pdf;
using rallezo.Services.Settings;
using rallezo.Shared.Requests;
using rallezo.Shared.Responses;
using rallezo.Utilities;
using rallezo.ViewModels;
using rallezo.ViewModels.Account;
using rallezo.ViewModels.Dialogs;
using rallezo.ViewModels.Navigation;
using rallezo.Views;
using rallezo.Views.Account;
using rallezo.Views.Dialogs;
using ReactiveUI;
using Xunit;

namespace rallezo.Tests.App;

public sealed class ShellTests
{
    /// <summary>
    /// Read through the current program on each use, so services come from the same container the
    /// window was built from.
    /// </summary>
    private static IServiceProvider Container => ProgramUnderTest.Current.Container;
    private static ISettingsService Settings => Container.GetRequiredService<ISettingsService>();

    [AvaloniaFact]
    public async Task About_shows_the_version_installer_system_and_user_and_copies_them_in_english()
    {
        // Started before the window is fetched, and disposed when the test ends.
        await using var signedIn = await SignedIn.StartAsync();
        var window = await ProgramUnderTest.StartedAsync();

        // The dialog opens asynchronously, so it is searched for by its content view rather than
        // taken from the command.
        signedIn.Window.AboutCommand.Execute(null);
        var dialog = await OpenDialogAsync<AboutDialogViewModel>(window);
        var view = dialog.GetVisualDescendants().OfType<AboutDialogView>().Single();
        await ProgramUnderTest.WaitUntil(() => view.IsLoaded);
        var about = view.ViewModel!;
        // Labels are compared in order, so adding or moving a row in the about view model breaks
        // this assertion.
        Assert.Equal(["Version", "Installed with", "System", "Signed in as", "Ensemble", "Author"], about.Rows.Select(r => r.Label));
        Assert.Equal("user Tester (user@localhost)", about.Rows.Single(r => r.Label == "Signed in as").Value);

        // The copy runs through the button's own bound command; Copied is polled because the
        // clipboard write completes later, and only then is the clipboard compared with
        // DetailsText.
        view.FindControl<Button>("CopyDetails")!.Command!.Execute(null);
        await ProgramUnderTest.WaitUntil(() => about.Copied);
        Assert.Equal(about.DetailsText, await window.Clipboard!.TryGetTextAsync());
        Assert.Contains("Support: support@", about.DetailsText);
        // Closed so later tests searching the visual tree for dialogs do not find this one.
        dialog.Hide();
    }

    [AvaloniaFact]
    public async Task Send_diagnostics_posts_the_form_the_program_log_and_a_database_copy_to_the_server()
    {
        // The report folder is passed in the environment only around start-up and cleared straight
        // after, so the variable does not stay set for later tests.
        var kept = Directory.CreateTempSubdirectory("diagnostics-").FullName;
        Environment.SetEnvironmentVariable("DiagnosticsFolder", kept);
        await using var signedIn = await SignedIn.StartAsync();
        Environment.SetEnvironmentVariable("DiagnosticsFolder", null);
        var window = await ProgramUnderTest.StartedAsync();
        // Logged through the program's own logger so the text must turn up in the report's log
        // file below.
        Container.GetRequiredService<ILogger<ShellTests>>().LogWarning("Something for support to read");

        // Not awaited yet: sending first waits on the form, which the test fills in and closes.
        var sending = signedIn.Window.SendDiagnostics();
        var form = await OpenDialogAsync<SendDiagnosticsDialogView>(window);
        var details = ((SendDiagnosticsDialogView)form.Content!).ViewModel!;
        // Send stays disabled until the form is filled; setting all four fields enables it.
        Assert.False(form.IsPrimaryButtonEnabled);
        (details.FirstName, details.LastName, details.Email, details.Description) = ("Ada", "Player", "ada@localhost", "It broke");
        Assert.True(form.IsPrimaryButtonEnabled);
        // Hiding with the primary result acts as pressing send.
        form.Hide(FAContentDialogResult.Primary);

        // The loading dialog stays with its outcome until it is closed.
        var done = await OpenDialogAsync<ContentDialogTitleView>(window, d => ((ContentDialogTitleViewModel)((ContentDialogTitleView)d.Title!).DataContext!).ShowIcon);
        // The check icon on the finished loading dialog marks a successful send.
        Assert.Equal("mdi-check-circle", ((ContentDialogTitleViewModel)((ContentDialogTitleView)done.Title!).DataContext!).Icon);
        done.Hide();
        // Awaited only after the outcome dialog is closed, because that dialog stays open until
        // then.
        await sending;

        // Exactly one report folder is written; it holds report.json with a fields object,
        // logs/logs.txt and a non-empty data/data.db copy.
        var report = Assert.Single(Directory.GetDirectories(kept));
        var fields = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Join(report, "report.json"))).RootElement.GetProperty("fields");
        Assert.Equal("ada@localhost", fields.GetProperty("fromEmail").GetString());
        Assert.Equal("It broke", fields.GetProperty("description").GetString());
        Assert.Contains("Something for support to read", await File.ReadAllTextAsync(Path.Join(report, "logs", "logs.txt")));
        Assert.True(new FileInfo(Path.Join(report, "data", "data.db")).Length > 0);
        // The sender's email is kept in settings after sending.
        Assert.Equal("ada@localhost", await Settings.ReadSettingAsync<string>("DiagnosticsSettings.Email"));
    }

    [AvaloniaFact]
    public async Task The_title_bar_menus_save_and_apply_the_language_theme_and_ensemble()
    {
        var window = await ProgramUnderTest.StartedAsync();
        var vm = (MainWindowViewModel)window.DataContext!;
        var translation = Container.GetRequiredService<TranslationSource>();

        // The language menu must list every supported language from settings, compared without
        // regard to order.
        var supported = await Settings.ReadSettingAsync<string[]>("LocalisationSettings.SupportedLanguages");
        Assert.Equal(supported.Order(), vm.Languages.Select(c => c.Name).Order());
        var english = vm.Languages.Single(c => c.Name == "en");
        // First non-English language; First throws if English is the only one.
        var other = vm.Languages.First(c => c.Name != "en");
        // Current theme and ensemble are kept so the finally block can restore them.
        var theme = Container.GetRequiredService<ThemeSwitcher>().Theme;
        var ensemble = vm.CurrentEnsemble!;
        // Needs at least two ensembles, otherwise First throws.
        var nextEnsemble = vm.Ensembles.First(e => e.Id != ensemble.Id);
        try
        {
            vm.SetLanguageCommand.Execute(other);
            // LanguageCode is the two-letter name in upper case; the setting is saved later, so it
            // is polled.
            Assert.Equal(other.TwoLetterISOLanguageName.ToUpperInvariant(), vm.LanguageCode);
            await SettingIsAsync("LocalisationSettings.Language", other.TwoLetterISOLanguageName);
            // No text of its own: the neutral text stands.
            Assert.Equal("Loading...", translation["Loading"]);

            // As the title bar's theme menu asks for it.
            var dark = window.GetLogicalDescendants().OfType<MenuItem>().Single(i => AppTheme.Dark.Equals(i.CommandParameter));
            // The menu item is found by its CommandParameter being Dark; Single fails if no item
            // or several items carry it.
            dark.Command!.Execute(dark.CommandParameter);
            await SettingIsAsync("AppearanceSettings.Theme", AppTheme.Dark);
            Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
            Assert.True(dark.IsChecked);

            // The ensemble changes asynchronously: the view model is polled first, then the stored
            // id is checked through ICurrentEnsemble.
            vm.SetEnsembleCommand.Execute(nextEnsemble);
            await ProgramUnderTest.WaitUntil(() => vm.CurrentEnsemble?.Id == nextEnsemble.Id);
            Assert.Equal(nextEnsemble.Id, await Container.GetRequiredService<ICurrentEnsemble>().GetIdAsync());
        }
        finally
        {
            // Restores language, theme and ensemble for later tests; only the ensemble change is
            // waited for.
            vm.SetLanguageCommand.Execute(english);
            vm.SetThemeCommand.Execute(theme);
            vm.SetEnsembleCommand.Execute(ensemble);
            await ProgramUnderTest.WaitUntil(() => vm.CurrentEnsemble?.Id == ensemble.Id);
        }
    }

    [AvaloniaFact]
    public async Task Undo_and_redo_keys_in_the_window_go_to_the_current_tool()
    {
        var window = await ProgramUnderTest.StartedAsync();
        var host = (MainNavigationHostViewModel)((MainWindowViewModel)window.DataContext!).ContentViewModel!;
        // Remembered because showing the tools changes the host's content; put back in the finally
        // block.
        var shownBefore = host.ContentViewModel;
        var tools = await ProgramUnderTest.ShowToolsAsync();
        var work = tools.FileNamingViewModel.WorkViewModel;
        var before = work.Title;
        try
        {
            work.Title = "Undo me";
            // Ctrl+Z undoes the title edit; Ctrl+Shift+Z (sent with "Z" as text) redoes it, each
            // polled until the title changes.
            window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, "z");
            await ProgramUnderTest.WaitUntil(() => work.Title == before);
            window.KeyPress(Key.Z, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.Z, "Z");
            await ProgramUnderTest.WaitUntil(() => work.Title == "Undo me");
        }
        finally
        {
            work.Title = before;
            // The undo history is cleared so the edit and its restore do not carry into later
            // tests.
            await tools.ForgetHistoryAsync();
            host.ContentViewModel = shownBefore;
        }
    }

    [AvaloniaFact]
    public async Task An_error_no_pipeline_handles_is_logged_and_told_once()
    {
        await LoadedAsync();
        // The handler stays installed for this test and is disposed at its end.
        using var installed = Container.GetRequiredService<GlobalErrorHandler>().Install();
        using var dialogs = new Dialogs();

        // Nothing handles the command's errors, so ReactiveUI hands them on as the program set it up to.
        var broken = ReactiveCommand.Create(() => throw new InvalidOperationException("A pipeline broke"));
        // Each execution throws; the empty error callbacks only stop the subscriptions themselves
        // from throwing, so the error still goes to the handler installed above.
        broken.Execute().Subscribe(_ => { }, _ => { });
        broken.Execute().Subscribe(_ => { }, _ => { });
        await ProgramUnderTest.WaitUntil(() => dialogs.Shown.Count > 0);
        // Gives a second dialog time to show, so the Single assertion proves two errors produce
        // one message.
        await Task.Delay(500);

        Assert.Equal("Unknown error", Assert.Single(dialogs.Texts));
        // Flushed so the file log holds the error before it is read.
        LogManager.Flush();
        Assert.Contains("A pipeline broke", await File.ReadAllTextAsync(rallezo.Paths.Logs));
    }

    [AvaloniaFact]
    public async Task The_pdf_workers_giving_up_is_told_once_and_closes()
    {
        await LoadedAsync();
        using var dialogs = new Dialogs();
        var pool = new GivingUpPool();
        var closed = 0;
        // The last argument is the close action; counting its calls shows whether the handler
        // closes the program and how often.
        using var handler = new PdfWorkersGaveUpHandler(pool, Container.GetRequiredService<TranslationSource>(),
            Container.GetRequiredService<ILogger<PdfWorkersGaveUpHandler>>(), () => closed++).Install();

        pool.GiveUp();
        // Two give-ups must still produce one close and one message; the delay below lets any
        // duplicate arrive first.
        pool.GiveUp();
        await ProgramUnderTest.WaitUntil(() => closed > 0);
        await Task.Delay(200);

        Assert.Equal(1, closed);
        Assert.Equal("PDF workers could not start", Assert.Single(dialogs.Texts));
    }

    [AvaloniaFact]
    public async Task A_loading_buttons_label_draws_on_the_button_face_not_on_a_block_of_its_own()
    {
        await using var signedIn = await SignedIn.StartAsync();
        // Opening the account page puts the UserProfileView and its one LoadingButton into the
        // window.
        await signedIn.OpenAccountAsync();
        var window = await ProgramUnderTest.StartedAsync();
        // Layout is run so Bounds hold real sizes before they are compared.
        window.UpdateLayout();
        var save = window.GetVisualDescendants().OfType<UserProfileView>().Single()
            .GetVisualDescendants().OfType<LoadingButton>().Single();

        var face = save.GetVisualDescendants().OfType<ContentPresenter>().Single(p => p.Name == "PART_ContentPresenter");
        // The label is its own presenter holding "Save": it must differ from the template's face,
        // the face must fill the button, and the label must have no background of its own.
        var label = save.GetVisualDescendants().OfType<ContentPresenter>().Single(p => Equals(p.Content, "Save"));
        Assert.NotSame(face, label);
        Assert.Equal(save.Bounds.Size, face.Bounds.Size);
        Assert.Null(label.Background);
    }

    /// <summary>The program's window, once it answers the dialogs it is asked for (a held <see cref="Dialogs"/> answers before it).</summary>
    private static async Task<MainWindow> LoadedAsync()
    {
        var window = await ProgramUnderTest.StartedAsync();
        await ProgramUnderTest.WaitUntil(() => window.IsLoaded);
        return window;
    }

    private static async Task SettingIsAsync<T>(string key, T value)
    {
        // Polls every 50 ms for up to 20 seconds; Equals compares boxed values, so strings and
        // enums both match by value.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!Equals(await Settings.ReadSettingAsync<T>(key), value))
        {
            Assert.True(DateTime.UtcNow < deadline, $"{key} was not saved");
            await Task.Delay(50);
        }
    }

    /// <summary>Waits for the program's dialog whose content (or title) is a <typeparamref name="TView"/>.</summary>
    private static async Task<FAContentDialog> OpenDialogAsync<TView>(Window window, Func<FAContentDialog, bool>? ready = null)
    {
        // A dialog matches when its content or title is a TView and the optional ready check
        // passes; the first match in the visual tree wins.
        FAContentDialog? Find() => window.GetVisualDescendants().OfType<FAContentDialog>()
            .FirstOrDefault(d => (d.Content is TView || d.Title is TView) && (ready?.Invoke(d) ?? true));
        await ProgramUnderTest.WaitUntil(() => Find() is not null);
        // Searched again because WaitUntil returns no result, only that a match now exists.
        return Find()!;
    }

    /// <summary>
    /// A PDF worker pool whose giving up is raised by the test on demand.
    /// </summary>
    private sealed class GivingUpPool : IPdfWorkerPoolService
    {
        public event EventHandler? GaveUp;
        public bool HasGivenUp { get; private set; }

        /// <summary>
        /// Always fails, so any request made after giving up throws.
        /// </summary>
        public Task<PDFResponse> QueueRequestAsync(PDFRequest request) => throw new InvalidOperationException("No workers.");

        public void GiveUp()
        {
            // Set before the event is raised, so a handler reading HasGivenUp inside GaveUp sees
            // true.
            HasGivenUp = true;
            GaveUp?.Invoke(this, EventArgs.Empty);
        }
    }
}
