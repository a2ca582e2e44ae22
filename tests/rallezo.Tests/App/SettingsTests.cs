/*
 * Drives each settings tab of the running program as a user does: the footer's settings command
 * opens a tab, its view models and editors are changed, the footer Save or Cancel closes it, and a
 * fresh database context or the settings service reads back what was stored. All tests share one
 * started program, one window and one database, so most of them undo what they stored before they
 * end. InitializeAsync records what the navigation host shows and DisposeAsync restores it.
 * Dialogs are found in the window's visual tree, filled through their view models and pressed with
 * routed click events.
 */
using Avalonia.Headless.XUnit;
using FluentAvalonia.UI.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Interactions;
using rallezo.ViewModels;
using rallezo.ViewModels.Navigation;
using rallezo.ViewModels.Settings.Ensemble;
using rallezo.ViewModels.Settings.Instrument;
using rallezo.ViewModels.Settings.Section;
using rallezo.ViewModels.Settings.Integrations;
using rallezo.ViewModels.Settings.File;
using rallezo.Services.Ensembles.BuiltIn;
using rallezo.Services.Integrations;
using rallezo.ViewModels.Settings.PageTemplate;
using rallezo.ViewModels.Settings.Instrumentation;
using rallezo.ViewModels.Settings.Transfer;
using rallezo.ViewModels.Dialogs;
using rallezo.Services.SettingsExchange.Models;
using rallezo.Lang;
using System.IO.Compression;
using System.Text.Json;
using rallezo.Services.Settings;
using rallezo.Services.QuickInstrumentations;
using rallezo.Services.InstrumentationParsing;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Threading;
using System.Reactive.Threading.Tasks;
using rallezo.Services.InstrumentationParsing.Model;
using RxVoid = ReactiveUI.Primitives.RxVoid;
using ReactiveUI;
using System.Reactive.Linq;
using Xunit;

namespace rallezo.Tests.App;

/// <summary>
/// Each settings job from its tab, opened from the main navigation's footer as the program does, through the
/// footer Save into the database.
/// </summary>
public sealed class SettingsTests : IAsyncLifetime
{
    /// <summary>
    /// Read from the running app on each use, so every test resolves services from the one program
    /// that all tests share.
    /// </summary>
    private static IServiceProvider Container => ProgramUnderTest.Current.Container;

    /// <summary>
    /// Set in InitializeAsync before any test body runs; the null! only covers the time before
    /// that.
    /// </summary>
    private MainNavigationHostViewModel _host = null!;
    /// <summary>
    /// May be null. DisposeAsync hands it back to the host even then, because the tools or settings
    /// shown by a test must not stay in place for the next one.
    /// </summary>
    private INavigationViewModelBase? _shownBefore;

    /// <summary>
    /// Awaiting MainAsync starts the program on first use, since StartedAsync caches its task. The
    /// cast assumes that the main window shows the navigation host once started, and it throws if
    /// it does not.
    /// </summary>
    public async ValueTask InitializeAsync()
    {
        // ContentViewModel is read before any test opens the tools, so it is what the host showed
        // at start.
        _host = (MainNavigationHostViewModel)(await MainAsync()).ContentViewModel!;
        _shownBefore = _host.ContentViewModel;
    }

    /// <summary>The host shows again what it showed before the test opened the tools and their settings.</summary>
    public ValueTask DisposeAsync()
    {
        // Tests run one after another on the same window, so without this the next test would find
        // this test's tools or settings still shown.
        _host.ContentViewModel = _shownBefore;
        // Nothing here is asynchronous, so an already completed task is returned.
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Each call makes a new context from the factory, so a read sees what Save committed rather
    /// than entities a context loaded earlier. Callers dispose it with await using.
    /// </summary>
    private static async Task<ApplicationDbContext> DbAsync() =>
        await Container.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();

    /// <summary>
    /// StartedAsync returns the same task after the first call, so this costs only a cast and a
    /// property read.
    /// </summary>
    private static async Task<MainWindowViewModel> MainAsync() =>
        (MainWindowViewModel)(await ProgramUnderTest.StartedAsync()).DataContext!;

    /// <summary>Opens settings on a tab from the footer, as the main navigation does, once the tools show.</summary>
    private static async Task<SettingsNavigationHostViewModel> OpenSettingsAsync(string tab)
    {
        // The tools are initialised and shown first, so the footer command runs from the state the
        // licensed route leaves behind.
        var nav = await ProgramUnderTest.ShowToolsAsync();
        var main = await MainAsync();
        // Subscribing is what runs the command. Its result is not awaited; the wait below watches
        // for the content switch instead. The tab string names the tab to select, for example
        // "EnsembleSettings".
        nav.OpenSettingsCommand.Execute(tab).Subscribe();
        // Times out after a minute through WaitUntil's assertion if settings never replace the
        // main content.
        await ProgramUnderTest.WaitUntil(() => main.ContentViewModel is SettingsNavigationHostViewModel);
        (await ProgramUnderTest.StartedAsync()).UpdateLayout();
        // Loaded, the tab's view answers its dialogs.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        // The cast cannot fail here, because the wait above has already seen this type.
        return (SettingsNavigationHostViewModel)main.ContentViewModel;
    }

    /// <summary>The footer Save; waits until the settings have closed back to the tools.</summary>
    private static async Task SaveAsync(SettingsNavigationHostViewModel settings)
    {
        // Fetched before Save, so the wait below checks the same main view model that Save
        // changes.
        var main = await MainAsync();
        // The command yields false when a tab has errors. Asserting true makes a refused save fail
        // the test here and not as a timeout in the wait below.
        Assert.True(await settings.SettingsNavigationViewModel.SaveSettingsCommand.Execute());
        // Both levels are checked: the main window shows the host again, and the host shows the
        // tools and not something else.
        await ProgramUnderTest.WaitUntil(() => main.ContentViewModel is MainNavigationHostViewModel
            { ContentViewModel: MainNavigationViewModel });
    }

    /// <summary>The footer Cancel; waits until the settings have closed back to the tools.</summary>
    private static async Task CancelAsync(SettingsNavigationHostViewModel settings)
    {
        // Cancel yields no result, so only the return to the tools is waited for; what Cancel
        // leaves in the database is checked by the callers.
        var main = await MainAsync();
        // Awaited first, so the wait below starts only after the command has finished.
        await settings.SettingsNavigationViewModel.CancelCommand.Execute();
        // Same two-level check as in SaveAsync.
        await ProgramUnderTest.WaitUntil(() => main.ContentViewModel is MainNavigationHostViewModel
            { ContentViewModel: MainNavigationViewModel });
    }

    /// <summary>
    /// One ensemble is added and another duplicated; the copy is then edited and made the default,
    /// and both are deleted. Each stage is checked in the database after its Save.
    /// </summary>
    [AvaloniaFact]
    public async Task Ensembles_are_added_duplicated_edited_made_default_and_deleted_through_save()
    {
        // Used to read the default ensemble id after each Save.
        var ensembles = Container.GetRequiredService<rallezo.Services.Ensembles.IEnsembleService>();
        // Opened on the ensemble tab, whose view model is taken from the settings navigation
        // below.
        var settings = await OpenSettingsAsync("EnsembleSettings");
        // Its Shown list is checked below for the text of the duplicate's confirmation.
        using var dialogs = new Dialogs();
        var tab = settings.SettingsNavigationViewModel.EnsembleSettingsViewModel;

        // A null argument opens an empty editor for a new ensemble in place of the settings
        // navigation.
        await settings.AddOrEditEnsembleCommand.Execute(null);
        // IsType both checks and casts, so a different editor fails the test here.
        var editor = Assert.IsType<EnsembleSettingsEditViewModel>(settings.ContentViewModel);
        editor.EnglishName = "Test Band";
        // OK hands the edit back to the tab; the wait below sees the navigation shown again.
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        // Nothing is stored before Save.
        await using (var db = await DbAsync())
            Assert.False(await db.EnsembleNames.AnyAsync(n => n.Name == "Test Band"));
        // Save writes the pending ensemble; the database is read back right after.
        await SaveAsync(settings);

        // Kept so that later stages can find and delete this ensemble by id.
        Guid band;
        await using (var db = await DbAsync())
        {
            // SingleAsync also proves that the name was stored exactly once.
            band = (await db.EnsembleNames.SingleAsync(n => n.Name == "Test Band")).EnsembleId;
            // A file naming profile for the new ensemble is stored along with it.
            Assert.True(await db.FileNamingProfiles.AnyAsync(p => p.EnsembleId == band));
        }

        // A duplicate is stored at once, after the confirmation, with the source's sections.
        settings = await OpenSettingsAsync("EnsembleSettings");
        tab = settings.SettingsNavigationViewModel.EnsembleSettingsViewModel;
        // Duplicating the symphony orchestra writes the copy at once, unlike adding, so the
        // database is read below without a Save.
        await tab.DuplicateCommand.Execute(tab.Ensembles.Single(e => e.Id == BuiltInEnsembles.SymphonyOrchestraId));
        // The confirmation text names the ensemble that was copied.
        Assert.Contains(dialogs.Shown, d => d.Content.Contains("Symphony Orchestra"));
        Guid copy;
        await using (var db = await DbAsync())
        {
            // The copy's name is the source's English name followed by " (copy)".
            copy = (await db.EnsembleNames.SingleAsync(n => n.Name == "Symphony Orchestra (copy)")).EnsembleId;
            Assert.True(await db.Sections.AnyAsync(s => s.EnsembleId == copy));
        }
        // The tab selects the new copy.
        Assert.Equal(copy, tab.SelectedEnsemble?.Id);

        // The copy renamed, with a catalogue shorthand: matches suggested, one changed by hand and reset, a try
        // read; then made the default.
        var row = tab.Ensembles.Single(e => e.Id == copy);
        // Passing a row opens the editor on that existing ensemble.
        await settings.AddOrEditEnsembleCommand.Execute(row);
        editor = Assert.IsType<EnsembleSettingsEditViewModel>(settings.ContentViewModel);
        // More than one choice means that the shorthand catalogue has loaded past its first entry.
        await ProgramUnderTest.WaitUntil(() => editor.Shorthand.Choices.Count > 1);
        editor.EnglishName = "Test Orchestra";
        // A choice with a key and a non-empty example, so that the try text below has something to
        // read.
        var choice = editor.Shorthand.Choices.First(c => c.Key != null && c.Example.Length > 0);
        editor.Shorthand.SelectedChoice = choice;
        // Slots appear and IsChanged turns true once the chosen shorthand's matches are suggested.
        await ProgramUnderTest.WaitUntil(() => editor.Shorthand.Slots.Count > 0 && editor.Shorthand.IsChanged);
        // The first slot that holds a section, so that moving it to NotUsed changes something.
        var slot = editor.Shorthand.Slots.First(s => s.Section != editor.Shorthand.NotUsed);
        // Remembered so that the reset below can be seen to bring it back.
        var suggested = slot.Section;
        // A change by hand, which the reset command then undoes.
        slot.Section = editor.Shorthand.NotUsed;
        // After the reset, the wait below sees the suggested section back in a slot.
        await editor.Shorthand.ResetMatchesCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => editor.Shorthand.Slots.Any(s => s.Section == suggested));
        // The choice's own example is read, so at least one try line is expected.
        editor.Shorthand.TryText = choice.Example;
        // The try text is parsed asynchronously, hence the wait.
        await ProgramUnderTest.WaitUntil(() => editor.Shorthand.TryLines.Count > 0);
        // Captured before OK and compared further down with what the shorthand service reads for
        // the ensemble.
        var matches = editor.Shorthand.Change!.Matches;
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        // Set on the row directly, not through a command; the Save below writes it.
        row.IsDefault = true;
        await SaveAsync(settings);

        await using (var db = await DbAsync())
        {
            // The English name row is the one with culture "en".
            Assert.Equal("Test Orchestra", (await db.EnsembleNames.SingleAsync(n => n.EnsembleId == copy && n.Culture == "en")).Name);
            var stored = await db.Ensembles.SingleAsync(e => e.Id == copy);
            // The chosen catalogue key is stored on the ensemble row.
            Assert.Equal(choice.Key, stored.ShorthandKey);
        }
        // The stored matches equal those made in the editor, read back through the service rather
        // than the tables.
        Assert.Equal(matches, (await Container.GetRequiredService<rallezo.Services.InstrumentationParsing.Shorthand.IShorthandService>()
            .GetForEnsembleAsync(copy)).Matches);
        // Making the copy the default took effect at the Save above.
        Assert.Equal(copy, await ensembles.GetDefaultEnsembleIdAsync());

        // Deleting the default hands it back to the symphony orchestra.
        settings = await OpenSettingsAsync("EnsembleSettings");
        tab = settings.SettingsNavigationViewModel.EnsembleSettingsViewModel;
        // Snapshotted with ToList, so the loop does not enumerate Ensembles while the deletes may
        // change it.
        foreach (var ensemble in tab.Ensembles.Where(e => e.Id == band || e.Id == copy).ToList())
            await ensemble.DeleteCommand.Execute();
        await SaveAsync(settings);

        await using (var db = await DbAsync())
            Assert.False(await db.Ensembles.AnyAsync(e => e.Id == band || e.Id == copy));
        // With the default ensemble deleted, the default id becomes the symphony orchestra's.
        Assert.Equal(BuiltInEnsembles.SymphonyOrchestraId, await ensembles.GetDefaultEnsembleIdAsync());
    }

    /// <summary>
    /// An instrument is added with names, an abbreviation, a family and a section, then edited and
    /// deleted; the blank name check is tried first.
    /// </summary>
    [AvaloniaFact]
    public async Task An_instrument_is_added_with_its_family_and_section_edited_and_deleted_and_a_blank_name_is_refused()
    {
        var settings = await OpenSettingsAsync("InstrumentSettings");
        var tab = settings.SettingsNavigationViewModel.InstrumentSettingsViewModel;

        await settings.AddOrEditInstrumentCommand.Execute(null);
        var editor = Assert.IsType<InstrumentSettingsEditViewModel>(settings.ContentViewModel);
        // The blank English name the editor starts with is refused, with its message.
        Assert.False(await editor.OKCommand.CanExecute.FirstAsync());
        Assert.Contains("Invalid name", editor.ValidationContext.Text);
        // The editor starts with one English name slot; AddNameCommand with "en" adds the second
        // one used below.
        editor.EnglishNames[0].Name = "Test Horn";
        editor.AddNameCommand.Execute("en").Subscribe();
        editor.EnglishNames[1].Name = "Test Horns";
        editor.EnglishNames[1].IsPlural = true;
        editor.EnglishAbbreviations[0].Name = "T.Hn.";
        // The last family, so that the edit below can pick a different one with First.
        var family = editor.FamilyViewModels.Last();
        editor.Family = family;
        var row = editor.Memberships.Single(r => r.Ensemble.Id == BuiltInEnsembles.SymphonyOrchestraId);
        // Choices include entries without a section; the last entry with a section is taken, and
        // its Section is kept for the database check.
        var section = row.Choices.Last(c => c.Section is not null).Section!;
        // Selected separately, because row.Choices is queried once more here with the same
        // predicate.
        row.SelectedChoice = row.Choices.Last(c => c.Section is not null);
        // With a name filled in, OK is now allowed.
        Assert.True(await editor.OKCommand.CanExecute.FirstAsync());
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        // A single Save stores the instrument, its names, its abbreviation and its membership.
        await SaveAsync(settings);

        Guid id;
        await using (var db = await DbAsync())
        {
            // The includes load the names, abbreviations and memberships so that they can be
            // asserted on.
            var instrument = await db.Instruments.Include(i => i.Names).Include(i => i.Abbreviations).Include(i => i.Memberships)
                .SingleAsync(i => i.Names.Any(n => n.Name == "Test Horn"));
            id = instrument.Id;
            Assert.Equal(family.FamilyModel.Id, instrument.FamilyId);
            Assert.Contains(instrument.Names, n => n.Name == "Test Horns" && n.IsPlural);
            Assert.Equal("T.Hn.", Assert.Single(instrument.Abbreviations).Name);
            // Exactly one membership, in the section chosen in the editor.
            Assert.Equal(section.Id, Assert.Single(instrument.Memberships).SectionId);
        }

        // Edited: the plural name removed, renamed, another family, out of the section.
        settings = await OpenSettingsAsync("InstrumentSettings");
        tab = settings.SettingsNavigationViewModel.InstrumentSettingsViewModel;
        // Passing the tab's row opens the editor on the stored instrument.
        await settings.AddOrEditInstrumentCommand.Execute(tab.Instruments.Single(i => i.Id == id));
        editor = Assert.IsType<InstrumentSettingsEditViewModel>(settings.ContentViewModel);
        // The remove command takes the name's Id and not the row; subscribing runs it.
        editor.RemoveEnglishNameCommand.Execute(editor.EnglishNames.Single(n => n.Name == "Test Horns").Id).Subscribe();
        // Single proves that only one English name is left after the removal.
        editor.EnglishNames.Single().Name = "Test Cor";
        // Any family other than the current one.
        var otherFamily = editor.FamilyViewModels.First(f => f != editor.Family);
        editor.Family = otherFamily;
        row = editor.Memberships.Single(r => r.Ensemble.Id == BuiltInEnsembles.SymphonyOrchestraId);
        // The choice without a section takes the instrument out of the symphony orchestra's
        // section.
        row.SelectedChoice = row.Choices.First(c => c.Section is null);
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        await SaveAsync(settings);

        await using (var db = await DbAsync())
        {
            var instrument = await db.Instruments.Include(i => i.Names).Include(i => i.Memberships).SingleAsync(i => i.Id == id);
            Assert.Equal("Test Cor", Assert.Single(instrument.Names).Name);
            Assert.Equal(otherFamily.FamilyModel.Id, instrument.FamilyId);
            // Leaving the section removed the membership row.
            Assert.Empty(instrument.Memberships);
        }

        settings = await OpenSettingsAsync("InstrumentSettings");
        tab = settings.SettingsNavigationViewModel.InstrumentSettingsViewModel;
        // The removal stays pending until the Save below.
        await tab.RemoveInstrumentCommand.Execute(tab.Instruments.Single(i => i.Id == id));
        await SaveAsync(settings);
        await using (var db = await DbAsync())
            Assert.False(await db.Instruments.AnyAsync(i => i.Id == id));
    }

    /// <summary>
    /// A section is added to the selected ensemble with one instrument, then renamed, emptied and
    /// deleted, each step saved and checked.
    /// </summary>
    [AvaloniaFact]
    public async Task A_section_is_added_with_an_instrument_edited_and_deleted_through_save()
    {
        var settings = await OpenSettingsAsync("SectionSettings");
        var tab = settings.SettingsNavigationViewModel.SectionSettingsViewModel;
        // The tab opens on the symphony orchestra, so the new section belongs to it.
        Assert.Equal(BuiltInEnsembles.SymphonyOrchestraId, tab.SelectedEnsemble?.Id);

        await settings.AddOrEditSectionCommand.Execute(null);
        var editor = Assert.IsType<EditSectionViewModel>(settings.ContentViewModel);
        // Single: a new section starts with exactly one English name slot and one abbreviation
        // slot.
        editor.EnglishNames.Single().Name = "Test Plucked";
        editor.EnglishAbbreviations.Single().Name = "T.Pl.";
        // The search text filters the matches; Single below requires exactly one instrument to
        // match "Pipa".
        editor.InstrumentSearchText = "Pipa";
        await editor.AddInstrumentCommand.Execute(editor.InstrumentMatches.Single());
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        await SaveAsync(settings);

        Guid id, pipa;
        await using (var db = await DbAsync())
        {
            var section = await db.Sections.Include(s => s.Names).Include(s => s.Abbreviations)
                .SingleAsync(s => s.Names.Any(n => n.Name == "Test Plucked"));
            id = section.Id;
            Assert.Equal(BuiltInEnsembles.SymphonyOrchestraId, section.EnsembleId);
            Assert.Equal("T.Pl.", Assert.Single(section.Abbreviations).Name);
            pipa = (await db.InstrumentNames.SingleAsync(n => n.Name == "Pipa")).InstrumentId;
            // The section's only instrument link points to the pipa.
            Assert.Equal(pipa, Assert.Single(await db.SectionInstruments.Where(m => m.SectionId == id).ToListAsync()).InstrumentId);
        }

        settings = await OpenSettingsAsync("SectionSettings");
        tab = settings.SettingsNavigationViewModel.SectionSettingsViewModel;
        await settings.AddOrEditSectionCommand.Execute(tab.Sections.Single(s => s.Id == id));
        editor = Assert.IsType<EditSectionViewModel>(settings.ContentViewModel);
        editor.EnglishNames.Single().Name = "Test Plucked Strings";
        // Removes the section's only instrument, as asserted by Single.
        await editor.RemoveInstrumentCommand.Execute(editor.SectionInstruments.Single());
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        // The tab shows the new name before Save; SectionViewModels is expected to be non-null at
        // this point.
        Assert.Equal("Test Plucked Strings", tab.SectionViewModels!.Single(s => s.SectionModel.Id == id).Name);
        // The rename and the removed instrument are stored by this single Save.
        await SaveAsync(settings);

        await using (var db = await DbAsync())
        {
            Assert.Equal("Test Plucked Strings", (await db.SectionNames.SingleAsync(n => n.SectionId == id)).Name);
            // No links are left for this section.
            Assert.False(await db.SectionInstruments.AnyAsync(m => m.SectionId == id));
            // The pipa keeps its place in the Chinese orchestra.
            Assert.True(await db.SectionInstruments.AnyAsync(m => m.InstrumentId == pipa));
        }

        // Reopened before deleting, so the removal starts from the stored state.
        settings = await OpenSettingsAsync("SectionSettings");
        tab = settings.SettingsNavigationViewModel.SectionSettingsViewModel;
        await tab.RemoveSectionCommand.Execute(tab.Sections.Single(s => s.Id == id));
        await SaveAsync(settings);
        await using (var db = await DbAsync())
            Assert.False(await db.Sections.AnyAsync(s => s.Id == id));
    }

    /// <summary>
    /// Separators are added and removed through their dialog and commands, then a quick
    /// instrumentation is parsed from text, edited with the new separator and deleted.
    /// </summary>
    [AvaloniaFact]
    public async Task Quick_instrumentations_are_parsed_from_their_text_with_the_saved_punctuation_edited_and_deleted()
    {
        // Reads the stored separator lists by their setting keys.
        var settingsService = Container.GetRequiredService<ISettingsService>();
        var settings = await OpenSettingsAsync("InstrumentationSettings");
        var tab = settings.SettingsNavigationViewModel.InstrumentationSettingsViewModel;

        // Punctuation from its dialog: a bracket pair is refused as a left bracket, " ; " is taken as a group separator.
        await ProgramUnderTest.InDialogAsync<AddSeparatorDialogViewModel>(tab.AddSeparatorCommand.Execute(tab.LeftBrackets), dialog =>
        {
            // A bracket pair typed as one left bracket is refused.
            dialog.Separator = "()";
            // The dialog's callback is synchronous, so the current CanSave value is read by
            // blocking on FirstAsync.
            Assert.False(dialog.CanSave.FirstAsync().Wait());
            // A single bracket is accepted and saved when InDialogAsync presses the primary
            // button.
            dialog.Separator = "〈";
        });
        // The separator is added with its spaces, so " ; " with spaces is what must be stored.
        await ProgramUnderTest.InDialogAsync<AddSeparatorDialogViewModel>(tab.AddSeparatorCommand.Execute(tab.PrimaryInstrumentationSeparators),
            dialog => dialog.Separator = " ; ");
        // The command takes the list together with the value to remove from it.
        await tab.RemoveSeparatorCommand.Execute([tab.DoublingSymbols, "="]);

        await settings.AddOrEditQuickInstrumentationCommand.Execute(null);
        var editor = Assert.IsType<QuickInstrumentationSettingsEditViewModel>(settings.ContentViewModel);
        editor.EnglishName = "Test Classical";
        // The instrumentation text is parsed by the command below, not on assignment.
        editor.Editor!.Instrumentation = "2 2 2 2 - 2 2 - timp";
        await editor.Editor.UpdateSectionsCommand.Execute();
        // The numbers add up to 12 and the bare "timp" counts as one player, so the sections hold
        // 13 players.
        Assert.Equal(13, editor.Editor.ToStructure().Sections.Sum(a => a.PlayerCount));
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        await SaveAsync(settings);

        // Each list is read back by its settings key after the Save.
        Assert.Contains(" ; ", await settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.PrimaryInstrumentationSeparators"));
        Assert.Contains("〈", await settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.LeftBrackets"));
        Assert.DoesNotContain("=", await settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.DoublingSymbols"));
        Guid id;
        await using (var db = await DbAsync())
        {
            // Loaded first and filtered in memory, because the lookup in DisplayNames runs as C#
            // code.
            var stored = (await db.QuickInstrumentations.ToListAsync()).Single(q => q.DisplayNames?.GetValueOrDefault("en") == "Test Classical");
            id = stored.Id;
            // A new quick instrumentation belongs to the ensemble that the tab has selected.
            Assert.Equal(BuiltInEnsembles.SymphonyOrchestraId, stored.EnsembleId);
            Assert.NotNull(stored.Structure);
        }

        // Edited with the saved separator in its text, then the preset and the punctuation taken back out.
        settings = await OpenSettingsAsync("InstrumentationSettings");
        tab = settings.SettingsNavigationViewModel.InstrumentationSettingsViewModel;
        await settings.AddOrEditQuickInstrumentationCommand.Execute(tab.QuickInstrumentations.Single(q => q.Id == id));
        editor = Assert.IsType<QuickInstrumentationSettingsEditViewModel>(settings.ContentViewModel);
        // Uses the " ; " separator saved above; without it this text would not split into two
        // groups.
        editor.Editor!.Instrumentation = "2 2 2 2 ; 4 3 3 1";
        await editor.Editor.UpdateSectionsCommand.Execute();
        var structure = editor.Editor.ToStructure();
        // 2+2+2+2 is 8 and 4+3+3+1 is 11, which gives 19 players.
        Assert.Equal(19, structure.Sections.Sum(a => a.PlayerCount));
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        await SaveAsync(settings);

        // Read through the service, the way the tools read it, rather than from the table.
        var saved = (await Container.GetRequiredService<IQuickInstrumentationService>()
            .GetQuickInstrumentationsAsync(false, BuiltInEnsembles.SymphonyOrchestraId, PartDesignationWords.None)).Single(q => q.Id == id);
        // The saved sections, with their counts, are the ones the editor parsed.
        Assert.Equal(structure.Sections.Select(a => (a.SectionId, a.PlayerCount)), saved.Structure!.Sections.Select(a => (a.SectionId, a.PlayerCount)));

        settings = await OpenSettingsAsync("InstrumentationSettings");
        tab = settings.SettingsNavigationViewModel.InstrumentationSettingsViewModel;
        tab.RemoveQuickInstrumentationCommand.Execute(tab.QuickInstrumentations.Single(q => q.Id == id));
        await tab.RemoveSeparatorCommand.Execute([tab.PrimaryInstrumentationSeparators, " ; "]);
        await tab.RemoveSeparatorCommand.Execute([tab.LeftBrackets, "〈"]);
        // Put back directly on the list, restoring the symbol removed at the start.
        tab.DoublingSymbols.Add("=");
        // This Save stores the deletion and all the punctuation restored above.
        await SaveAsync(settings);

        await using (var db = await DbAsync())
            Assert.False(await db.QuickInstrumentations.AnyAsync(q => q.Id == id));
        // The " ; " separator is gone, so later tests parse with the punctuation they started
        // with.
        Assert.DoesNotContain(" ; ", await settingsService.ReadSettingAsync<string[]>("InstrumentationSettings.PrimaryInstrumentationSeparators"));
    }

    /// <summary>
    /// A page template is built from two objects, reopened, trimmed and renamed; a built-in
    /// template is changed and reset; then the new template is deleted.
    /// </summary>
    [AvaloniaFact]
    public async Task A_page_template_is_made_in_the_template_editor_edited_reset_to_its_factory_default_and_deleted()
    {
        var settings = await OpenSettingsAsync("PageTemplateSettings");
        var tab = settings.SettingsNavigationViewModel.PageTemplateSettingsViewModel;

        await settings.AddOrEditPageTemplateCommand.Execute(null);
        var editor = Assert.IsType<PageTemplateSettingsEditViewModel>(settings.ContentViewModel);
        (await ProgramUnderTest.StartedAsync()).UpdateLayout();
        // Name and type are set before the objects are added; the database check uses both.
        editor.DisplayName = "Test Cover";
        // The last type is taken, and its Id is compared with the stored TemplateTypeId.
        editor.TemplateType = editor.TemplateTypes.Last();
        // The property's declared type does not offer an awaitable Execute taking a bool, hence
        // the cast.
        await ((ReactiveCommand<bool, RxVoid>)editor.EditorViewModel.AddWorkDetailsCommand).Execute(true);
        await ((ReactiveCommand<bool, RxVoid>)editor.EditorViewModel.AddPartNumbersCommand).Execute(true);
        // Each command added one object.
        Assert.Equal(2, editor.EditorViewModel.CanvasObjectModels.Count());
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        await SaveAsync(settings);

        Guid id;
        await using (var db = await DbAsync())
        {
            // Found by the name that was given in the editor.
            var template = await db.CanvasTemplates.SingleAsync(t => t.DisplayName == "Test Cover");
            id = template.Id;
            // The stored type is the one selected in the editor.
            Assert.Equal(editor.TemplateType.Id, template.TemplateTypeId);
            Assert.True(await db.WorkDetailsCanvasObjects.AnyAsync(o => o.TemplateId == id));
            Assert.True(await db.PartNumbersCanvasObjects.AnyAsync(o => o.TemplateId == id));
        }

        // Edited: its objects shown again in the editor, one taken away, renamed.
        settings = await OpenSettingsAsync("PageTemplateSettings");
        tab = settings.SettingsNavigationViewModel.PageTemplateSettingsViewModel;
        await settings.AddOrEditPageTemplateCommand.Execute(tab.CanvasTemplates.Single(t => t.Id == id));
        editor = Assert.IsType<PageTemplateSettingsEditViewModel>(settings.ContentViewModel);
        // Reopening loads both saved objects back into the canvas.
        Assert.Equal(2, editor.EditorViewModel.CanvasContext.CanvasObjects.Count);
        // Removes only the part numbers object, as Single requires.
        editor.EditorViewModel.DeleteCanvasObjects([editor.EditorViewModel.CanvasContext.CanvasObjects
            .Single(o => o is rallezo.ViewModels.Editor.CanvasObjects.PartNumbersCanvasObject)]);
        editor.DisplayName = "Test Back Cover";
        // No Save follows yet; this edit and the reset below are saved together.
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);

        // A built-in template changed, then reset to its factory default in the editor.
        var workDetails = tab.CanvasTemplates.Single(t => t.Id == DefaultCanvasTemplateSettings.WorkDetailsCanvasTemplateId);
        // Captured before any change, so the reset can be compared against it.
        var factoryName = workDetails.DisplayName;
        await settings.AddOrEditPageTemplateCommand.Execute(workDetails);
        editor = Assert.IsType<PageTemplateSettingsEditViewModel>(settings.ContentViewModel);
        // The number of objects the built-in template has before it is changed.
        var factoryObjects = editor.EditorViewModel.CanvasContext.CanvasObjects.Count;
        editor.DisplayName = "Test Changed";
        // The bool overload is expected to clear the canvas, as the assertion below confirms.
        editor.EditorViewModel.DeleteCanvasObjects(true);
        Assert.Empty(editor.EditorViewModel.CanvasContext.CanvasObjects);
        // The reset brings back both the factory name and the factory number of objects.
        editor.ResetToFactoryDefaultCommand.Execute(null);
        Assert.Equal(factoryName, editor.DisplayName);
        Assert.Equal(factoryObjects, editor.EditorViewModel.CanvasContext.CanvasObjects.Count);
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        // One Save stores the renamed template and the reset built-in one.
        await SaveAsync(settings);

        await using (var db = await DbAsync())
        {
            Assert.Equal("Test Back Cover", (await db.CanvasTemplates.SingleAsync(t => t.Id == id)).DisplayName);
            Assert.True(await db.WorkDetailsCanvasObjects.AnyAsync(o => o.TemplateId == id));
            Assert.False(await db.PartNumbersCanvasObjects.AnyAsync(o => o.TemplateId == id));
            Assert.Equal(factoryName, (await db.CanvasTemplates.SingleAsync(t => t.Id == DefaultCanvasTemplateSettings.WorkDetailsCanvasTemplateId)).DisplayName);
            // Counts every kind of canvas object of the built-in template.
            Assert.Equal(factoryObjects, await db.CanvasObjects.CountAsync(o => o.TemplateId == DefaultCanvasTemplateSettings.WorkDetailsCanvasTemplateId));
        }

        settings = await OpenSettingsAsync("PageTemplateSettings");
        tab = settings.SettingsNavigationViewModel.PageTemplateSettingsViewModel;
        // The removal stays pending until the Save below.
        tab.RemovePageTemplateCommand.Execute(tab.CanvasTemplates.Single(t => t.Id == id));
        await SaveAsync(settings);
        await using (var db = await DbAsync())
        {
            Assert.False(await db.CanvasTemplates.AnyAsync(t => t.Id == id));
            // The template's canvas objects went with it.
            Assert.False(await db.CanvasObjects.AnyAsync(o => o.TemplateId == id));
        }
    }

    /// <summary>
    /// File name templates of two ensembles are edited, with the preview checked; a section naming
    /// group is added, renamed and assigned; everything is then put back and checked.
    /// </summary>
    [AvaloniaFact]
    public async Task File_naming_templates_are_edited_per_ensemble_with_their_preview_and_section_naming_groups_kept()
    {
        var settings = await OpenSettingsAsync("FileSettings");
        using var dialogs = new Dialogs();
        // Found by type among the tab view models, which also proves there is only one.
        var file = settings.SettingsNavigationViewModel.SettingsTabViewModels.OfType<FileSettingsViewModel>().Single();
        // The preview text is filled in asynchronously, so it is waited for along with the
        // selected ensemble.
        await ProgramUnderTest.WaitUntil(() => file.SelectedEnsemble?.Id == BuiltInEnsembles.SymphonyOrchestraId && file.ExampleText.Length > 0);
        // The stored template, used to build the expected texts and to restore it at the end.
        var symphonyTemplate = file.Editor.Template.ToText();

        // The template edited, the live preview following it.
        var before = file.ExampleText;
        // Selecting the last item makes the inserts below go after it.
        file.Editor.Template.Selected = file.Editor.Template.Items.Last();
        await file.Editor.InsertSeparatorCommand.Execute("_");
        await file.Editor.InsertTokenCommand.Execute("Season");
        // Separator then token, so the text now ends with "_<Season>".
        Assert.EndsWith("<Season>", file.Editor.Template.ToText());
        await ProgramUnderTest.WaitUntil(() => file.ExampleText != before);
        // The preview follows the edit and shows an example season for the new token.
        Assert.Contains("2025 Season", file.ExampleText);

        // Another ensemble's template edited too; coming back shows the first edit still pending.
        file.SelectedEnsemble = file.EnsembleChoices.Single(e => e.Id == ChineseOrchestra.EnsembleId);
        // Switching ensembles reloads the naming groups; the wait holds until they belong to the
        // Chinese orchestra and are no longer loading.
        await ProgramUnderTest.WaitUntil(() => file.SectionNamingGroups.EnsembleId == ChineseOrchestra.EnsembleId && !file.SectionNamingGroups.IsBusy);
        var chineseTemplate = file.Editor.Template.ToText();
        file.Editor.Template.Selected = file.Editor.Template.Items.Last();
        // Only a token is inserted here, so the expected text has no separator before it.
        await file.Editor.InsertTokenCommand.Execute("WorkNumber");
        file.SelectedEnsemble = file.EnsembleChoices.Single(e => e.Id == BuiltInEnsembles.SymphonyOrchestraId);
        // Switching back shows the symphony template with its unsaved edit, so edits are kept per
        // ensemble until Save.
        await ProgramUnderTest.WaitUntil(() => file.Editor.Template.ToText() == symphonyTemplate + "_<Season>");

        // A section naming group added, renamed and given a section, through their dialogs.
        var groups = file.SectionNamingGroups;
        // Each call opens the group dialog, fills in its name and presses the primary button.
        await ProgramUnderTest.InDialogAsync<EditSectionNamingGroupDialogViewModel>(groups.AddGroupCommand.Execute(), dialog => dialog.Name = "Test Group");
        var group = groups.Groups.Single(g => g.Name == "Test Group");
        await ProgramUnderTest.InDialogAsync<EditSectionNamingGroupDialogViewModel>(groups.EditGroupCommand.Execute(group), dialog => dialog.Name = "Test Soloists");
        // The first assignment, with its current group recorded so it can be put back later.
        var assignment = groups.Assignments.First();
        var formerGroup = assignment.GroupId;
        await ProgramUnderTest.InDialogAsync<AssignSectionNamingGroupsDialogViewModel>(groups.AssignSectionsCommand.Execute(), dialog =>
        {
            var row = dialog.Families.SelectMany(f => f.Rows).Single(r => r.SectionId == assignment.SectionId);
            row.SelectedGroup = row.Groups.Single(g => g.Id == group.Id);
        });
        // The assignment view model already reflects the dialog's choice, before Save.
        Assert.Equal(group.Id, assignment.GroupId);
        // One Save writes both ensembles' templates, the group and the assignment.
        await SaveAsync(settings);

        await using (var db = await DbAsync())
        {
            Assert.Equal(symphonyTemplate + "_<Season>",
                (await db.FileNamingProfiles.SingleAsync(p => p.EnsembleId == BuiltInEnsembles.SymphonyOrchestraId)).FileNameTemplate);
            // The Chinese template is stored even though another ensemble was shown when Save ran.
            Assert.Equal(chineseTemplate + "<WorkNumber>",
                (await db.FileNamingProfiles.SingleAsync(p => p.EnsembleId == ChineseOrchestra.EnsembleId)).FileNameTemplate);
            var stored = await db.SectionNamingGroups.SingleAsync(g => g.Id == group.Id);
            Assert.Equal("Test Soloists", stored.Name);
            // The section now points to the renamed group.
            Assert.Equal(group.Id, (await db.Sections.SingleAsync(s => s.Id == assignment.SectionId)).SectionNamingGroupId);
        }

        // Put back: the templates, the section in its former group, the group deleted.
        settings = await OpenSettingsAsync("FileSettings");
        file = settings.SettingsNavigationViewModel.SettingsTabViewModels.OfType<FileSettingsViewModel>().Single();
        // Waits for the groups to have loaded, so that the commands below act on loaded data.
        await ProgramUnderTest.WaitUntil(() => file.SelectedEnsemble?.Id == BuiltInEnsembles.SymphonyOrchestraId && file.SectionNamingGroups.IsLoaded);
        // Load replaces the edited text with the template captured at the start.
        file.Editor.Template.Load(symphonyTemplate);
        groups = file.SectionNamingGroups;
        await ProgramUnderTest.InDialogAsync<AssignSectionNamingGroupsDialogViewModel>(groups.AssignSectionsCommand.Execute(), dialog =>
        {
            var row = dialog.Families.SelectMany(f => f.Rows).Single(r => r.SectionId == assignment.SectionId);
            row.SelectedGroup = row.Groups.Single(g => g.Id == formerGroup);
        });
        // Deleting the group brings up a dialog that names it, as the next assertion checks.
        await groups.DeleteGroupCommand.Execute(groups.Groups.Single(g => g.Id == group.Id));
        Assert.Contains(dialogs.Shown, d => d.Content.Contains("Test Soloists"));
        file.SelectedEnsemble = file.EnsembleChoices.Single(e => e.Id == ChineseOrchestra.EnsembleId);
        // The stored Chinese template, with its token, shows once that ensemble is selected.
        await ProgramUnderTest.WaitUntil(() => file.Editor.Template.ToText() == chineseTemplate + "<WorkNumber>");
        file.Editor.Template.Load(chineseTemplate);
        // Saves the restored templates, the former assignment and the group deletion together.
        await SaveAsync(settings);

        await using (var db = await DbAsync())
        {
            // These checks confirm the put-back, so later tests see the file naming state they
            // started with.
            Assert.False(await db.SectionNamingGroups.AnyAsync(g => g.Id == group.Id));
            Assert.Equal(formerGroup, (await db.Sections.SingleAsync(s => s.Id == assignment.SectionId)).SectionNamingGroupId);
            Assert.Equal(symphonyTemplate,
                (await db.FileNamingProfiles.SingleAsync(p => p.EnsembleId == BuiltInEnsembles.SymphonyOrchestraId)).FileNameTemplate);
            Assert.Equal(chineseTemplate,
                (await db.FileNamingProfiles.SingleAsync(p => p.EnsembleId == ChineseOrchestra.EnsembleId)).FileNameTemplate);
        }
    }

    /// <summary>
    /// Keys for two catalogues are entered and checked against their problems, and a separator,
    /// provider and layout are changed; all is saved, read back and then restored.
    /// </summary>
    [AvaloniaFact]
    public async Task Catalogue_keys_and_choices_are_saved_and_a_catalogue_turned_on_needs_its_keys()
    {
        var settingsService = Container.GetRequiredService<ISettingsService>();
        var settings = await OpenSettingsAsync("ApisSettings");
        // Opened on this tab, so the selected tab is the APIs one.
        var apis = Assert.IsType<ApisSettingsViewModel>(settings.SettingsNavigationViewModel.SelectedTabViewModel);

        // Starting values, restored at the end of the test.
        var (layout, provider) = (apis.SearchLayout, apis.DefaultSearchProvider);
        // Turning a catalogue on without its keys lists both missing keys as problems.
        apis.HasDaniels = true;
        Assert.Contains("API ID required", apis.Problems);
        Assert.Contains("API token required", apis.Problems);
        // The surrounding spaces are trimmed: "test-id" is what gets stored.
        apis.DanielsApiId = " test-id ";
        apis.DanielsApiToken = "test-token";
        apis.HasAv = true;
        apis.AvApiKey = "test-key";
        apis.AvEpicId = "test-epic";
        apis.AvBaseUrl = "https://example.com";
        // This base URL is refused; the one set next is accepted.
        Assert.Contains("Base URL invalid", apis.Problems);
        apis.AvBaseUrl = "https://test.artsvision.net";
        await ProgramUnderTest.InDialogAsync<AddSeparatorDialogViewModel>(apis.AddSeparatorCommand.Execute(apis.AvDetailSeparators), dialog => dialog.Separator = ";");
        apis.DefaultSearchProvider = LibraryDatabaseType.Daniels;
        // Always the other layout, so the stored value is known to have changed.
        apis.SearchLayout = layout == SearchLayout.List ? SearchLayout.Card : SearchLayout.List;
        // No errors are left, so Save is expected to succeed.
        Assert.False(apis.HasErrors);
        await SaveAsync(settings);

        Assert.True(await settingsService.ReadSettingAsync<bool>("ApisSettings.HasDaniels"));
        Assert.Equal("test-id", await settingsService.ReadSettingAsync<string>("ApisSettings.DanielsApiId"));
        Assert.Equal("test-token", await settingsService.ReadSettingAsync<string>("ApisSettings.DanielsApiToken"));
        Assert.Equal("https://test.artsvision.net", await settingsService.ReadSettingAsync<string>("ApisSettings.AvBaseUrl"));
        Assert.Contains(";", await settingsService.ReadSettingAsync<string[]>("ApisSettings.AvDetailSeparators"));
        Assert.Equal(LibraryDatabaseType.Daniels, await settingsService.ReadSettingAsync<LibraryDatabaseType>("ApisSettings.DefaultSearchProvider"));
        // Compared with the tab's value, since either layout may have been chosen.
        Assert.Equal(apis.SearchLayout, await settingsService.ReadSettingAsync<SearchLayout>("ApisSettings.SearchLayout"));

        // Back off, as the program starts.
        settings = await OpenSettingsAsync("ApisSettings");
        apis = Assert.IsType<ApisSettingsViewModel>(settings.SettingsNavigationViewModel.SelectedTabViewModel);
        // Reopening reads the stored key back into the tab.
        Assert.Equal("test-key", apis.AvApiKey);
        apis.HasDaniels = apis.HasAv = false;
        // Blank keys, with the catalogues off, as the program starts.
        apis.DanielsApiId = apis.DanielsApiToken = apis.AvApiKey = apis.AvEpicId = "";
        await apis.RemoveSeparatorCommand.Execute([apis.AvDetailSeparators, ";"]);
        apis.SearchLayout = layout;
        apis.DefaultSearchProvider = provider;
        // Saving the put-back values, checked by the reads below.
        await SaveAsync(settings);
        Assert.False(await settingsService.ReadSettingAsync<bool>("ApisSettings.HasDaniels"));
        Assert.Equal(provider, await settingsService.ReadSettingAsync<LibraryDatabaseType>("ApisSettings.DefaultSearchProvider"));
    }

    /// <summary>
    /// Save is refused while the APIs tab has errors and names them; after Cancel nothing is
    /// stored; a later Save initialises the tools again, as a new quick instrumentation shows.
    /// </summary>
    [AvaloniaFact]
    public async Task Save_refuses_while_a_tab_has_errors_naming_them_Cancel_keeps_the_database_and_Save_reinitialises_the_tools()
    {
        var settingsService = Container.GetRequiredService<ISettingsService>();
        var main = await MainAsync();
        var settings = await OpenSettingsAsync("ApisSettings");
        using var dialogs = new Dialogs();
        var apis = Assert.IsType<ApisSettingsViewModel>(settings.SettingsNavigationViewModel.SelectedTabViewModel);
        // Turning Daniels on without keys leaves the tab with errors.
        apis.HasDaniels = true;

        // Save yields false and keeps settings open.
        Assert.False(await settings.SettingsNavigationViewModel.SaveSettingsCommand.Execute());
        // Exactly one dialog, whose text lists every problem prefixed with the tab's header.
        var message = Assert.Single(dialogs.Shown).Content;
        Assert.Contains(apis.Header + ": API ID required", message);
        Assert.Contains(apis.Header + ": API token required", message);
        // Settings are still the main content after the refused Save.
        Assert.Same(settings, main.ContentViewModel);
        await CancelAsync(settings);
        // Cancel stored nothing, so the flag still reads false.
        Assert.False(await settingsService.ReadSettingAsync<bool>("ApisSettings.HasDaniels"));

        // A quick instrumentation saved shows in the file naming tool, which Save initialised again.
        var nav = await ProgramUnderTest.ShowToolsAsync();
        // The tools' view model is kept in nav, so the list can be checked after Save.
        settings = await OpenSettingsAsync("InstrumentationSettings");
        await settings.AddOrEditQuickInstrumentationCommand.Execute(null);
        var editor = Assert.IsType<QuickInstrumentationSettingsEditViewModel>(settings.ContentViewModel);
        editor.EnglishName = "Test Tools Again";
        editor.Editor!.Instrumentation = "1 1 1 1";
        await editor.Editor.UpdateSectionsCommand.Execute();
        await editor.OKCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => settings.ContentViewModel == settings.SettingsNavigationViewModel);
        // Before Save, the tools still show their old list.
        Assert.DoesNotContain(nav.FileNamingViewModel.QuickInstrumentations, q => q.EnglishDisplayName == "Test Tools Again");
        await SaveAsync(settings);
        // After Save, the same tools view model lists it, which shows they read the database
        // again.
        var shown = Assert.Single(nav.FileNamingViewModel.QuickInstrumentations, q => q.EnglishDisplayName == "Test Tools Again");

        settings = await OpenSettingsAsync("InstrumentationSettings");
        var tab = settings.SettingsNavigationViewModel.InstrumentationSettingsViewModel;
        // Removed and saved, so the tools' list is back as it was.
        tab.RemoveQuickInstrumentationCommand.Execute(tab.QuickInstrumentations.Single(q => q.Id == shown.Id));
        await SaveAsync(settings);
        Assert.DoesNotContain(nav.FileNamingViewModel.QuickInstrumentations, q => q.EnglishDisplayName == "Test Tools Again");
    }

    /// <summary>
    /// Settings are exported to a package, changed, and only the integrations area is imported
    /// back; that area is written, the others kept, and the tools initialised again.
    /// </summary>
    [AvaloniaFact]
    public async Task Settings_are_exported_to_a_package_and_the_chosen_areas_imported_back_reinitialising_the_tools()
    {
        var settingsService = Container.GetRequiredService<ISettingsService>();
        var window = await ProgramUnderTest.StartedAsync();
        var main = await MainAsync();
        // The search view model of the file naming tool, used to see the tools pick up the layout.
        var search = (await ProgramUnderTest.ShowToolsAsync()).FileNamingViewModel.DatabaseSearchViewModel;
        var layout = await settingsService.ReadSettingAsync<SearchLayout>(ApisSettings.SearchLayout);
        var twoUp = await settingsService.ReadSettingAsync<bool>(PaginationSettings.DisplayTwoPagePartsAsTwoUp);
        // The layout the package will hold: always the other one.
        var exported = layout == SearchLayout.List ? SearchLayout.Card : SearchLayout.List;
        // The package goes into a folder of its own outside the app's data.
        var package = Path.Join(Directory.CreateTempSubdirectory("rallezo-settings-").FullName, "mine.oltksettings");
        // An empty file is written first, so the storage provider has a file at that path to hand
        // to the pickers.
        await File.WriteAllBytesAsync(package, []);
        // The tools show the stored layout before anything changes.
        await ProgramUnderTest.WaitUntil(() => search.SearchLayout == layout);
        // Restoring the settings in the finally block keeps later tests independent of a failure
        // here.
        try
        {
            // Exported to the file chosen in the save picker.
            await settingsService.UpdateSettingAsync(ApisSettings.SearchLayout, exported);
            // The layout is changed before opening, so the export contains the other layout.
            var settings = await OpenSettingsAsync("SettingsTransfer");
            var transfer = Assert.IsType<SettingsTransferViewModel>(settings.SettingsNavigationViewModel.SelectedTabViewModel);
            // Answers the save picker with the package file; the handler is disposed right after
            // the export.
            using (Interactions.Interactions.ShowSaveSettingsPackageDialog.RegisterHandler(async c =>
                       c.SetOutput(await window.StorageProvider.TryGetFileFromPathAsync(new Uri(package)))))
            {
                // Waits for the export's loading dialog to end with its completion message and
                // closes it.
                await InLoadingDialogAsync(transfer.ExportSettingsCommand.Execute(), "SettingsExportComplete");
            }
            using (var zip = ZipFile.OpenRead(package))
            {
                // Ordered, so the check does not depend on the order of entries in the zip.
                Assert.Equal(["manifest.json", "settings.json"], zip.Entries.Select(e => e.FullName).Order());
                using var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open());
                Assert.Equal(2, manifest.RootElement.GetProperty("formatVersion").GetInt32());
                // Seven content areas, matching the seven area plans of the preview below.
                Assert.Equal(7, manifest.RootElement.GetProperty("contents").GetArrayLength());
            }

            // Changed since: the layout, in the area taken back, and a pagination setting, in an area left out.
            await settingsService.UpdateSettingAsync(ApisSettings.SearchLayout, layout);
            // Pagination is changed too, in an area that will not be imported, so the test can
            // show it is kept.
            await settingsService.UpdateSettingAsync(PaginationSettings.DisplayTwoPagePartsAsTwoUp, !twoUp);
            // The tools follow the changed setting directly.
            Assert.Equal(layout, search.SearchLayout);

            // Answers the file picker with the package file until it is disposed at the end of the
            // try block.
            using var picker = Interactions.Interactions.ShowFilePicker.RegisterHandler(async c =>
                c.SetOutput([(await window.StorageProvider.TryGetFileFromPathAsync(new Uri(package)))!]));
            // Started as a task but not awaited, since its dialogs have to be answered first.
            var import = transfer.ImportSettingsCommand.Execute().ToTask();
            // The package is read and validated before the preview opens.
            await CloseLoadingDialogAsync("SettingsImportPackageValidated");
            // The preview dialog and its view model, found by the content's type.
            var (dialog, preview) = await DialogAsync<SettingsImportPreviewViewModel>();
            Assert.Equal("mine.oltksettings", preview.FileName);
            Assert.Equal(7, preview.DomainPlans.Count);
            // Credentials can be imported and are selected by default.
            Assert.True(preview.CanImportCredentials && preview.ImportCredentials);
            // Read against the database it was made from, only what changed since is planned as a change (the
            // quick instrumentations' seeded display order, with its gaps, is always renumbered).
            Assert.Equal(1, preview.DomainPlans.Single(d => d.Domain == SettingsPackageContentType.Integrations).UpdatedCount);
            // Every other area, apart from pagination and instrumentation, plans no change.
            Assert.All(preview.DomainPlans.Where(d => d.Domain is not (SettingsPackageContentType.Integrations
                    or SettingsPackageContentType.Pagination or SettingsPackageContentType.Instrumentation)),
                d => Assert.False(d.HasChanges, d.Name));
            // Toggling clears every area here, since CanImport turns false.
            preview.ToggleAllDomainsCommand.Execute().Subscribe();
            Assert.False(preview.CanImport);
            // Only integrations is chosen, so pagination is left as changed.
            preview.DomainPlans.Single(d => d.Domain == SettingsPackageContentType.Integrations).IsSelected = true;
            // Starts the import with the chosen areas.
            await PressAsync(dialog, "PrimaryButton");
            await CloseLoadingDialogAsync("SettingsImportComplete");
            // The command finishes once its final dialog is closed.
            await import;

            // The chosen area written, the other kept, and the tools initialised again from the database.
            await ProgramUnderTest.WaitUntil(() => main.ContentViewModel is MainNavigationHostViewModel
                { ContentViewModel: MainNavigationViewModel });
            // The integrations area wrote the exported layout back.
            Assert.Equal(exported, await settingsService.ReadSettingAsync<SearchLayout>(ApisSettings.SearchLayout));
            // Pagination was left out, so its change since the export is kept.
            Assert.Equal(!twoUp, await settingsService.ReadSettingAsync<bool>(PaginationSettings.DisplayTwoPagePartsAsTwoUp));
            // The initialised tools show the imported layout.
            Assert.Equal(exported, search.SearchLayout);
        }
        finally
        {
            // Restored even when an assertion above failed.
            await settingsService.UpdateSettingAsync(ApisSettings.SearchLayout, layout);
            await settingsService.UpdateSettingAsync(PaginationSettings.DisplayTwoPagePartsAsTwoUp, twoUp);
            // Settings are still open only if the test stopped before the import returned to the
            // tools.
            if (main.ContentViewModel is SettingsNavigationHostViewModel open)
                await CancelAsync(open);
            // Opening and saving initialises the tools again from the restored settings.
            await SaveAsync(await OpenSettingsAsync("SettingsTransfer"));
        }
    }

    /// <summary>
    /// A package with a higher format version and a file that is not a package are both refused
    /// with the matching message; no preview opens, and settings stay open.
    /// </summary>
    [AvaloniaFact]
    public async Task A_package_from_a_newer_version_or_not_a_package_is_refused_with_its_message()
    {
        var window = await ProgramUnderTest.StartedAsync();
        var main = await MainAsync();
        var folder = Directory.CreateTempSubdirectory("rallezo-settings-").FullName;
        var newer = Path.Join(folder, "newer.oltksettings");
        // The manifest gives format version 3, above the 2 of the package the program exports.
        using (var zip = ZipFile.Open(newer, ZipArchiveMode.Create))
        {
            await using (var manifest = zip.CreateEntry("manifest.json").Open())
                await JsonSerializer.SerializeAsync(manifest, new
                {
                    format = "rallezo.settings", formatVersion = 3, packageId = Guid.NewGuid(), createdUtc = DateTimeOffset.UtcNow,
                    applicationVersion = "9.0.0", platform = "MacOS", contents = new[] { SettingsPackageContentType.Pagination },
                    containsCredentials = false, containsPrinterDriverSettings = false
                });
            // The settings entry holds only an empty JSON object.
            await using (var contents = zip.CreateEntry("settings.json").Open())
                await contents.WriteAsync("{}"u8.ToArray());
        }
        var broken = Path.Join(folder, "broken.oltksettings");
        // Plain text, so it cannot be opened as a zip.
        await File.WriteAllTextAsync(broken, "not a package");

        var settings = await OpenSettingsAsync("SettingsTransfer");
        var transfer = Assert.IsType<SettingsTransferViewModel>(settings.SettingsNavigationViewModel.SelectedTabViewModel);
        // Builds the expected message from the same resource as the program.
        var translation = Container.GetRequiredService<TranslationSource>();
        // Each file comes with the reason expected to be shown in the message.
        foreach (var (file, reason) in new[]
                 {
                     (newer, "This settings package was created by a newer version of RALLEZO."),
                     (broken, "The selected file is not a valid RALLEZO settings package.")
                 })
        {
            // Answers the file picker with this iteration's file; disposed at the end of the
            // iteration, before the next file.
            using var picker = Interactions.Interactions.ShowFilePicker.RegisterHandler(async c =>
                c.SetOutput([(await window.StorageProvider.TryGetFileFromPathAsync(new Uri(file)))!]));
            // A null key accepts any message; the message itself is compared below.
            var message = await InLoadingDialogAsync(transfer.ImportSettingsCommand.Execute(), null);
            // The reason is formatted into the read failure's message.
            Assert.Equal(translation.GetString("SettingsImportPackageReadFailed", reason), message);
            // No preview came up, and settings stay open.
            Assert.DoesNotContain(window.GetVisualDescendants().OfType<FAContentDialog>(), _ => true);
            // The import failed without leaving settings.
            Assert.Same(settings, main.ContentViewModel);
        }
        // Closes settings without storing anything.
        await CancelAsync(settings);
    }

    /// <summary>The content dialog on screen whose content works for a <typeparamref name="TContent"/>, once one is.</summary>
    private static async Task<(FAContentDialog, TContent)> DialogAsync<TContent>()
    {
        // The window is the one shared by all tests.
        var window = await ProgramUnderTest.StartedAsync();
        // Matches by the content's data context, so other dialogs on screen do not count;
        // SingleOrDefault throws if two match.
        FAContentDialog? Find() => window.GetVisualDescendants().OfType<FAContentDialog>()
            .SingleOrDefault(d => (d.Content as Control)?.DataContext is TContent);
        // Dialogs open asynchronously, hence the wait.
        await ProgramUnderTest.WaitUntil(() => Find() is not null);
        var dialog = Find()!;
        // The content and data context cannot be null here, because Find matched on them.
        return (dialog, (TContent)((Control)dialog.Content!).DataContext!);
    }

    /// <summary>
    /// The layout is updated first, so the dialog's named buttons exist in the visual tree.
    /// </summary>
    private static async Task PressAsync(FAContentDialog dialog, string button)
    {
        (await ProgramUnderTest.StartedAsync()).UpdateLayout();
        // Found by the names the dialog gives its buttons, such as "PrimaryButton" or
        // "CloseButton".
        var pressed = dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Name == button);
        // Fails the test instead of pressing a button the user could not press.
        Assert.True(pressed.IsEffectivelyEnabled);
        // Raises the click as the button would on a press.
        pressed.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Waits for the loading dialog to finish its work, checks it ended with the given message key (any
    /// message when null) and closes it, as the user does; gives back the message it showed.
    /// </summary>
    private static async Task<string> CloseLoadingDialogAsync(string? messageKey)
    {
        // Waits for a loading dialog to show.
        var (dialog, loading) = await DialogAsync<LoadingDialogContentViewModel>();
        // Waits for the work shown by the dialog to finish.
        await ProgramUnderTest.WaitUntil(() => !loading.IsLoading);
        if (messageKey is not null)
            Assert.Equal(Container.GetRequiredService<TranslationSource>()[messageKey], loading.Message);
        // Read before the dialog closes.
        var message = loading.Message;
        // Closes the dialog as a user would.
        await PressAsync(dialog, "CloseButton");
        var window = await ProgramUnderTest.StartedAsync();
        // Waits until the dialog has left the visual tree, so the next dialog search cannot find
        // it again.
        await ProgramUnderTest.WaitUntil(() => !window.GetVisualDescendants().Contains(dialog));
        return message;
    }

    /// <summary>
    /// Runs a command that shows a loading dialog, closes the dialog when the command has done its
    /// work, and returns the message shown.
    /// </summary>
    private static async Task<string> InLoadingDialogAsync(IObservable<RxVoid> command, string? messageKey)
    {
        // ToTask subscribes, which starts the command; the dialog is answered before its task is
        // awaited.
        var done = command.ToTask();
        var message = await CloseLoadingDialogAsync(messageKey);
        // Awaited after closing, so the command's own completion is seen and any error it raised
        // fails the test.
        await done;
        return message;
    }
}
