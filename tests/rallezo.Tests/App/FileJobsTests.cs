/*
 * Exercises the program's file tools from start to finish in a headless Avalonia window. Each test
 * calls ShowAsync to show one tab. It writes PDFs with MakePdf into a fresh temporary folder and
 * drops them with a simulated drag and drop onto the list that carries the drop behaviour. It then
 * waits on view-model state, files on disk or dialog texts. Handlers registered on the program's
 * interactions answer dialogs and pickers for the length of a test, and each finally block empties
 * the files, work, editor objects and settings it touched and forgets the undo history, so the
 * next test finds the program as this one found it.
 */
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using FluentAvalonia.UI.Controls;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using rallezo.Behaviors;
using rallezo.Controls;
using rallezo.Services.FileNaming.Models;
using rallezo.ViewModels.Navigation;
using rallezo.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Services.Settings;
using rallezo.Services.Integrations;
using rallezo.Services.Auth;
using System.Reflection;
using rallezo.Services.Ensembles;
using rallezo.Services.InstrumentationParsing.Doubling;
using rallezo.Services.InstrumentsAndSections.Models;
using Xunit;
using Asks = rallezo.Interactions.Interactions;

namespace rallezo.Tests.App;

/// <summary>
/// The file jobs - adding PDFs, naming parts, tacet sheets, splitting, export, library search - run from their
/// screens in the program's own window, on PDFs made here.
/// </summary>
public sealed class FileJobsTests : IAsyncDisposable
{
    /// <summary>
    /// ShowAsync sets this and _shownBefore before it switches the host to the tools. They stay
    /// null when a test never calls ShowAsync, and then DisposeAsync leaves the host alone.
    /// </summary>
    private MainNavigationHostViewModel? _host;
    private INavigationViewModelBase? _shownBefore;

    /// <summary>The host shows again what it showed before the test showed the tools.</summary>
    public ValueTask DisposeAsync()
    {
        if (_host is not null)
            _host.ContentViewModel = _shownBefore;
        // Nothing here awaits, so a completed task is returned. xUnit calls this after each test
        // on that test's own instance of the class.
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Three PDFs are dropped out of name order: one has a fold-out entry in its document
    /// information and one is password-protected. The expected order 9, 10, 11 shows that the
    /// numbers in the names are compared as numbers. A plain ordinal comparison would put "Part
    /// 10.pdf" before "Part 9.pdf", because '1' sorts before '9'.
    /// </summary>
    [AvaloniaFact]
    public async Task PDFs_dropped_on_a_tool_are_opened_in_name_order_as_one_undoable_step_and_others_are_refused()
    {
        // The lambda picks the tab from the navigation view model. ShowAsync also records what the
        // host showed before, so DisposeAsync can restore it.
        var (window, navigation) = await ShowAsync(n => n.SplittingViewModel);
        var splitting = navigation.SplittingViewModel;
        var files = splitting.FilesContext.Files;
        // Each test writes into its own new temporary folder, so file names never clash with those
        // of other tests or earlier runs.
        var folder = NewFolder();
        var twoPages = MakePdf(folder, "Part 10.pdf", 2);
        // The pair is written into the PDF's document information dictionary under that key. The
        // test then expects the program to read page 0 of this file as FoldOutPageType.Right.
        var foldOut = MakePdf(folder, "Part 9.pdf", 1, info: ("/rallezo:foldouts", """[{"PageIndex":0,"PageType":2}]"""));
        // Only a user password is set, so the file cannot be opened without it. The handler below
        // answers the program's password question with the same text.
        var locked = MakePdf(folder, "Part 11.pdf", 1, password: "secret");
        var shown = new List<string>();
        // Both handlers are disposed when the test leaves this scope, so later tests get the
        // program's own dialog handling again.
        using var asked = Asks.ShowPdfPasswordDialog.RegisterHandler(c => c.SetOutput("secret"));
        // Every content dialog's text is collected and the dialog is closed with None. An error
        // therefore shows up as an entry in shown rather than waiting for a click.
        using var told = Asks.ShowContentDialog.RegisterHandler(c =>
        {
            shown.Add(c.Input.Content);
            c.SetOutput(FAContentDialogResult.None);
        });
        try
        {
            // DropTarget also switches to the card holding the list, so the drop point lands on a
            // visible control.
            var list = DropTarget(window, splitting);
            // The files are passed in the order 10, 11, 9. The assertions below check that the
            // program reorders them rather than keeping the drop order.
            await DropAsync(window, list, twoPages, locked, foldOut);
            // The drop is processed asynchronously, so loading is waited for instead of being
            // assumed finished when DropAsync returns.
            await ProgramUnderTest.WaitUntil(() => files.Count == 3);

            Assert.Equal(["Part 9.pdf", "Part 10.pdf", "Part 11.pdf"], files.Select(f => f.FileNameExtension));
            // Each count matches the number of pages the file was made with: Part 9 has 1, Part 10
            // has 2 and Part 11 has 1.
            Assert.Equal([1, 2, 1], files.Select(f => f.PageModels.Count));
            Assert.Equal(FoldOutPageType.Right, files[0].PageModels[0].FoldOutPageType);
            Assert.True(files[2].IsProtected);
            // The password given in answer to the question is kept on the file model, and no error
            // dialog was shown for the locked file.
            Assert.Equal("secret", files[2].Password);
            Assert.Empty(shown);
            // The shown file's thumbnails come back from the PDF worker.
            splitting.FilesContext.SelectedFile = files[1];
            // The wait ends only when both pages of the selected file exist and each has a
            // thumbnail.
            await ProgramUnderTest.WaitUntil(() => splitting.SelectedFileViewModel?.Pages is { Count: 2 } pages
                                                   && pages.All(p => p.Thumbnail is not null));

            // The drop is one step: undone, all three files go.
            await splitting.History.WaitTillIdleAsync();
            // The undo runs once the history is idle, so it acts on the finished drop step, and a
            // single undo must remove all three files.
            await navigation.UndoRedo.UndoCommand.Execute();
            await ProgramUnderTest.WaitUntil(() => files.Count == 0);

            // A file that isn't a PDF is refused whole, with the others dropped beside it.
            var notes = Path.Join(folder, "notes.txt");
            // A text file given a .txt name, dropped together with a valid PDF.
            File.WriteAllText(notes, "not a score");
            // DropAsync returns the effects that the window's bubbling Drop handler saw. None
            // means the program refused the drop, and the empty list shows that the valid PDF
            // beside it was refused too.
            Assert.Equal(DragDropEffects.None, await DropAsync(window, list, notes, twoPages));
            Assert.Empty(files);

            // A file gone by the time it's dropped is reported by name.
            var gone = MakePdf(folder, "Part 12.pdf", 1);
            // The storage item is obtained while the file still exists and is deleted only
            // afterwards. The item overload of DropAsync is used because the path overload would
            // look the file up after it is gone.
            var item = (await window.StorageProvider.TryGetFileFromPathAsync(new Uri(gone)))!;
            File.Delete(gone);
            await DropAsync(window, list, item);
            // The message about the missing file arrives asynchronously, and its text must contain
            // the file's full path.
            await ProgramUnderTest.WaitUntil(() => shown.Count > 0);
            Assert.Contains(gone, Assert.Single(shown));
            Assert.Empty(files);

            // A part dropped with a file that won't load after it stays, its instruments read from its name.
            var flute = MakePdf(folder, "01_Brahms, Johannes_Serenade No 1_Urtext_Flute 1.pdf", 1);
            // This file has a .pdf name but text content, so it fails to load. The flute part
            // dropped before it is expected to stay.
            var broken = Path.Join(folder, "02_Brahms, Johannes_Serenade No 1_Urtext_Oboe.pdf");
            File.WriteAllText(broken, "not a score");
            await DropAsync(window, list, flute, broken);
            // shown[0] holds the earlier message about the deleted file, so the message about this
            // broken file is the second one. That is why the wait is for more than one entry.
            await ProgramUnderTest.WaitUntil(() => shown.Count > 1);
            await splitting.History.WaitTillIdleAsync();
            Assert.Contains(broken, shown[1]);
            // The single remaining file's instruments equal the last underscore-separated field of
            // its name, "Flute 1".
            Assert.Equal("Flute 1", Assert.Single(files).PartInstruments);
        }
        finally
        {
            // The list is cleared before the history is forgotten, so no undo step can bring these
            // files back into the next test.
            files.Clear();
            await navigation.ForgetHistoryAsync();
        }
    }

    /// <summary>
    /// Three scans are named from a typed instrumentation and the players edited in the sections'
    /// flyout. They are renamed with work metadata written into each PDF, and a single undo
    /// restores both the disk and the form.
    /// </summary>
    [AvaloniaFact]
    public async Task Parts_are_named_from_the_instrumentation_and_players_and_the_files_renamed_with_their_details_and_back()
    {
        var (window, navigation) = await ShowAsync(n => n.FileNamingViewModel);
        var naming = navigation.FileNamingViewModel;
        // The quick instrumentation and scheme are the symphony orchestra's: it is chosen, and File naming waits
        // until it has loaded it (after any reload a settings change or another choice started).
        await ProgramUnderTest.Current.Container.GetRequiredService<ICurrentEnsemble>().SetAsync(BuiltInEnsembles.SymphonyOrchestraId);
        await naming.InitialiseAsync();
        var folder = NewFolder();
        // The scans are made in the order c, a, b, and "scan b.pdf" has two pages. The list is
        // expected in a, b, c order.
        var scans = new[] { MakePdf(folder, "scan c.pdf", 1), MakePdf(folder, "scan a.pdf", 1), MakePdf(folder, "scan b.pdf", 2) };
        try
        {
            await DropAsync(window, DropTarget(window, naming), scans);
            await ProgramUnderTest.WaitUntil(() => naming.Files.Count == 3);
            Assert.Equal(["scan a.pdf", "scan b.pdf", "scan c.pdf"], naming.Files.Select(f => f.FileNameExtension));

            // A quick instrumentation sets the text and the sections it stands for.
            var brass = naming.QuickInstrumentations.Single(q => q.CurrentCultureDisplayNameWithEnglishFallback == "Brass");
            naming.InsertQuickInstrumentationCommand.Execute(brass);
            // Both the text and the player count are waited for, because the sections are rebuilt
            // asynchronously after the quick instrumentation is inserted.
            await ProgramUnderTest.WaitUntil(() => naming.Instrumentation == brass.Instrumentation && naming.Players.Count == 11);

            // Typed instrumentation is read with the ensemble's scheme.
            naming.Instrumentation = "2 1 0 0 - 0 0 0 0";
            await naming.UpdateSectionsCommand.Execute(naming.Instrumentation);
            naming.WorkViewModel.ComposerFirstName = "Johannes";
            naming.WorkViewModel.ComposerLastName = "Brahms";
            // The slash in this title cannot appear in a file name, so the work's validation fails
            // and renaming is disabled.
            naming.WorkViewModel.Title = "Serenade/1";
            naming.WorkViewModel.Edition = "Urtext";
            // The wait covers one new name for each of the three files, with building finished,
            // before validity is checked.
            await ProgramUnderTest.WaitUntil(() => naming.NewFiles.Count == 3 && !naming.IsBuildingFileNames);
            // A title that can't be part of a file name stops the renaming.
            Assert.False(naming.WorkViewModel.ValidationContext.IsValid);
            Assert.False(naming.RenameFilesCommand.CanExecute(null));
            naming.WorkViewModel.Title = "Serenade No 1";

            // The flutes' players show on the screen; one more is added, one taken away, and the last renumbered.
            var flutes = naming.SectionViewModels.Single(s => s.SectionModel.NumberOfPlayersInSection == 2);
            // Reveal switches to the card holding the Instrumentation list, so its items are
            // realised and their buttons can be found.
            var sections = Reveal(window, window.GetLogicalDescendants().OfType<ListBox>().Single(l => l.Name == "Instrumentation"));
            // The flyout button for the flute section exists only once the list has created that
            // item's visual tree, so the test waits for it.
            await ProgramUnderTest.WaitUntil(() => sections.GetVisualDescendants().OfType<Button>().Any(b => b.Flyout is not null && b.DataContext == flutes));
            var playersButton = sections.GetVisualDescendants().OfType<Button>().First(b => b.Flyout is not null && b.DataContext == flutes);
            // Opening the flyout creates its content, and the player chips inside it are then read
            // through ChipTexts.
            playersButton.Flyout!.ShowAt(playersButton);
            var players = (Control)((Flyout)playersButton.Flyout).Content!;
            await ProgramUnderTest.WaitUntil(() => ChipTexts(players).Count == 2);
            Assert.Equal(["Flute 1", "Flute 2"], ChipTexts(players));
            // With a third flute the instrumentation text begins "3[1.2.3] 1 ": the flute count
            // becomes 3 and the players are listed in brackets.
            await flutes.Players.AddPlayerCommand.Execute();
            await ProgramUnderTest.WaitUntil(() => ChipTexts(players).Count == 3);
            Assert.StartsWith("3[1.2.3] 1 ", naming.Instrumentation);
            // The second player is removed, and the file number of the row that now takes index 1
            // is raised. As a result the expected names skip 02: the flutes get 01 and 03, and the
            // oboe 04.
            await flutes.Players.Rows[1].RemoveCommand.Execute();
            await flutes.Players.Rows[1].IncrementFileNumberCommand.Execute();
            await ProgramUnderTest.WaitUntil(() => ChipTexts(players).Count == 2);
            playersButton.Flyout.Hide();
            string[] names =
            [
                "01_Brahms, Johannes_Serenade No 1_Urtext_Flute 1",
                "03_Brahms, Johannes_Serenade No 1_Urtext_Flute 2",
                "04_Brahms, Johannes_Serenade No 1_Urtext_Oboe",
            ];
            // The names are compared in list order once building has finished, so an intermediate
            // set of names cannot pass.
            await ProgramUnderTest.WaitUntil(() => !naming.IsBuildingFileNames && naming.NewFiles.Select(f => f.FileName).SequenceEqual(names));
            Assert.True(naming.RenameFilesCommand.CanExecute(null));

            // Renamed in list order, with the work and the part written into each file; the form is cleared.
            naming.RenameFilesCommand.Execute(null);
            // A finished rename empties the list, so the wait for zero files marks the end of the
            // job.
            await ProgramUnderTest.WaitUntil(() => naming.Files.Count == 0);
            // Both sides are sorted because Directory.GetFiles gives no order. Only the three new
            // names may remain in the folder.
            Assert.Equal(names.Select(n => n + ".pdf").Order(), Directory.GetFiles(folder).Select(Path.GetFileName).Order());
            // The second name's file, the two-page scan, carries the title and its part in custom
            // document information keys.
            using (var renamed = PdfReader.Open(Path.Join(folder, names[1] + ".pdf"), PdfDocumentOpenMode.ReadOnly))
            {
                Assert.Equal("Serenade No 1", renamed.Info.Elements.GetString("/rallezo:title"));
                Assert.Equal("Flute 2", renamed.Info.Elements.GetString("/rallezo:part_instruments"));
            }

            // Undone: the files have their names and contents back, and the form what it held.
            await navigation.EditingViewModel.FilesContext.HistoryContext.WaitTillIdleAsync();
            // The rename is recorded in the editing files context's history, so that history must
            // be idle before the undo runs.
            await navigation.UndoRedo.UndoCommand.Execute();
            await ProgramUnderTest.WaitUntil(() => naming.Files.Count == 3);
            // scans[2] is "scan b.pdf". After the undo its document information again lacks the
            // title key, so the contents are restored along with the name.
            Assert.Equal(scans.Order(), Directory.GetFiles(folder).Order());
            using (var restored = PdfReader.Open(scans[2], PdfDocumentOpenMode.ReadOnly))
                Assert.False(restored.Info.Elements.ContainsKey("/rallezo:title"));
            Assert.Equal("Serenade No 1", naming.WorkViewModel.Title);
            // The restored form keeps the edited players, written as "2[1._.2] 1 ", not the bare
            // "2 1" that was typed.
            Assert.StartsWith("2[1._.2] 1 ", naming.Instrumentation);
        }
        finally
        {
            // ClearNamingAsync waits for the history, clears files, work and instrumentation, and
            // then forgets the history.
            await ClearNamingAsync(navigation);
        }
    }

    /// <summary>
    /// The button's SelectedFilters must be the same collection instance as the view model's, so
    /// adding or clearing a filter in the view model changes IsChecked straight away.
    /// </summary>
    [AvaloniaFact]
    public async Task The_section_filter_button_is_checked_while_the_filters_it_is_bound_to_hold_any()
    {
        var (window, navigation) = await ShowAsync(n => n.FileNamingViewModel);
        var naming = navigation.FileNamingViewModel;
        // The button sits in the title of the card that files are dropped on.
        Reveal(window, DropTarget(window, naming));
        SectionFilterToggleSplitButton? button = null;
        // The assignment inside the lambda keeps the matching button once it appears. Matching on
        // DataContext picks the File naming tab's button, not one on another tab.
        await ProgramUnderTest.WaitUntil(() => (button = window.GetVisualDescendants().OfType<SectionFilterToggleSplitButton>().FirstOrDefault(b => b.DataContext == naming)) != null);
        Assert.Same(naming.SelectedFilters, button!.SelectedFilters);
        naming.SelectedFilters.Add(Guid.NewGuid());
        Assert.True(button.IsChecked);
        naming.SelectedFilters.Clear();
        Assert.False(button.IsChecked);
    }

    [AvaloniaFact]
    public async Task A_typed_strings_vector_with_named_parts_gives_each_named_section_its_players()
    {
        var (_, navigation) = await ShowAsync(n => n.FileNamingViewModel);
        var naming = navigation.FileNamingViewModel;
        await ProgramUnderTest.Current.Container.GetRequiredService<ICurrentEnsemble>().SetAsync(BuiltInEnsembles.SymphonyOrchestraId);
        await naming.InitialiseAsync();
        try
        {
            // Violins and violas are named, the cellos and basses left out: the last named part has no dot after it.
            naming.Instrumentation = "2 1 0 0 - 0 0 0 0 - str[8vn.6va]";
            await naming.UpdateSectionsCommand.Execute(naming.Instrumentation);
            int Players(Guid section) => naming.Sections.Single(s => s.Id == section).NumberOfPlayersInSection;
            // The four counts are compared as one tuple, so a failure shows all of them together.
            Assert.Equal((8, 6, 0, 0), (Players(Sections.ViolinSectionId), Players(Sections.ViolaSectionId),
                Players(Sections.CelloSectionId), Players(Sections.BassSectionId)));
        }
        finally
        {
            await ClearNamingAsync(navigation);
        }
    }

    [AvaloniaFact]
    public void A_plain_list_or_roman_assignments_counts_the_players_the_text_names()
    {
        // Each text names three players, matching NumberOfPlayersInSection = 3. The text is passed
        // as the assertion message so a failure shows which style failed.
        foreach (var (style, text) in new (IDoublingStyle, string)[]
                 { (new PlainListDoublingStyle(), "Fl, Ob, Cl"), (new RomanAssignmentDoublingStyle(), "I=picc, II, III=ca") })
        {
            var section = new SectionModel { DoublingStyle = style, InstrumentDoublings = text, NumberOfPlayersInSection = 3 };
            Assert.True(section.IsDoublingOK, text);
        }
    }

    /// <summary>
    /// The file is deleted after the rename command has become executable. The missing file must
    /// therefore be found during the rename itself, and nothing may be renamed.
    /// </summary>
    [AvaloniaFact]
    public async Task Renaming_with_a_file_gone_from_its_folder_says_so_and_renames_nothing()
    {
        var (window, navigation) = await ShowAsync(n => n.FileNamingViewModel);
        var naming = navigation.FileNamingViewModel;
        var folder = NewFolder();
        var kept = MakePdf(folder, "scan a.pdf", 1);
        var gone = MakePdf(folder, "scan b.pdf", 1);
        var shown = new List<string>();
        using var told = Asks.ShowContentDialog.RegisterHandler(c =>
        {
            shown.Add(c.Input.Content);
            c.SetOutput(FAContentDialogResult.None);
        });
        try
        {
            await DropAsync(window, DropTarget(window, naming), kept, gone);
            await ProgramUnderTest.WaitUntil(() => naming.Files.Count == 2);
            // Two flute players give two new names for the two dropped files, which lets the
            // rename be enabled.
            naming.Instrumentation = "2 0 0 0 - 0 0 0 0";
            await naming.UpdateSectionsCommand.Execute(naming.Instrumentation);
            naming.WorkViewModel.ComposerFirstName = "Johannes";
            naming.WorkViewModel.ComposerLastName = "Brahms";
            naming.WorkViewModel.Title = "Serenade No 1";
            naming.WorkViewModel.Edition = "Urtext";
            // The rename is enabled only once the form is valid and the names are built.
            await ProgramUnderTest.WaitUntil(() => naming.RenameFilesCommand.CanExecute(null));

            File.Delete(gone);
            naming.RenameFilesCommand.Execute(null);
            await ProgramUnderTest.WaitUntil(() => shown.Count > 0);
            Assert.Contains(gone, Assert.Single(shown));
            // The kept file still has its original name and the list still holds both files, so no
            // partial rename took place.
            Assert.Equal([kept], Directory.GetFiles(folder));
            Assert.Equal(2, naming.Files.Count);
        }
        finally
        {
            await ClearNamingAsync(navigation);
        }
    }

    /// <summary>
    /// One flute part is loaded and the instrumentation asks for two flutes and an oboe. The
    /// missing Flute 2 and Oboe become tacet sheets, which are generated as PDFs and added to the
    /// files after the loaded part.
    /// </summary>
    [AvaloniaFact]
    public async Task Tacet_sheets_are_made_for_the_parts_no_file_is_loaded_for()
    {
        var (window, navigation) = await ShowAsync(n => n.TacetViewModel);
        var tacet = navigation.TacetViewModel;
        var folder = NewFolder();
        var flute = MakePdf(folder, "01_Brahms, Johannes_Serenade No 1_Urtext_Flute 1.pdf", 2);
        var shown = new List<string>();
        using var told = Asks.ShowContentDialog.RegisterHandler(c =>
        {
            shown.Add(c.Input.Content);
            c.SetOutput(FAContentDialogResult.None);
        });
        // The fonts stay null until they have been changed, so the finally block restores them
        // only if they were actually set.
        Dictionary<Guid, string>? fonts = null;
        try
        {
            // The parts are the symphony orchestra's: it is chosen, and Tacet waits until it has loaded it.
            await ProgramUnderTest.Current.Container.GetRequiredService<ICurrentEnsemble>().SetAsync(BuiltInEnsembles.SymphonyOrchestraId);
            await tacet.InitialiseAsync();
            // Every text of the tacet template is set to an installed font. The returned
            // dictionary holds each text's old font by id.
            fonts = await SetTacetSheetFontsAsync(_ => "DejaVu Sans");
            await DropAsync(window, DropTarget(window, tacet), flute);
            // The work is read from the loaded part's name.
            await ProgramUnderTest.WaitUntil(() => tacet.WorkViewModel.Title == "Serenade No 1");
            tacet.Instrumentation = "2 1 0 0 - 0 0 0 0";
            await tacet.UpdateSectionsCommand.Execute(tacet.Instrumentation);
            // The parts no loaded file is for are the tacet ones, named like the rest.
            await ProgramUnderTest.WaitUntil(() => !tacet.IsBuildingFileNames && tacet.TacetFiles.Count == 2);
            string[] sheets =
            [
                "02_Brahms, Johannes_Serenade No 1_Urtext_Flute 2 - TACET",
                "03_Brahms, Johannes_Serenade No 1_Urtext_Oboe - TACET",
            ];
            Assert.Equal(sheets, tacet.TacetFiles.Select(f => f.FileName));

            await tacet.History.WaitTillIdleAsync();
            // The history must be idle before generating, so the step this command records comes
            // after the finished drop.
            await tacet.GenerateTacetSheetsCommand.Execute();
            await ProgramUnderTest.WaitUntil(() => tacet.FilesContext.Files.Count == 3);
            Assert.Empty(shown);
            // The loaded flute stays first, and the generated sheets follow with .pdf added to
            // their names.
            Assert.Equal([Path.GetFileName(flute), .. sheets.Select(n => n + ".pdf")],
                tacet.FilesContext.Files.Select(f => f.FileNameExtension));
            using var oboe = PdfReader.Open(Path.Join(folder, sheets[1] + ".pdf"), PdfDocumentOpenMode.ReadOnly);
            Assert.Equal(1, oboe.PageCount);
            Assert.Equal("Oboe", oboe.Info.Elements.GetString("/rallezo:part_instruments"));
            Assert.Equal("Serenade No 1", oboe.Info.Elements.GetString("/rallezo:title"));
            // The sheet is the loaded part's size, with the template's text drawn on it.
            Assert.Equal((595, 842), ((int)oboe.Pages[0].Width.Point, (int)oboe.Pages[0].Height.Point));
            Assert.NotEmpty(oboe.Pages[0].Contents.Elements);
        }
        finally
        {
            // Each text gets back the font recorded for its id before the change.
            if (fonts is not null)
                await SetTacetSheetFontsAsync(id => fonts[id]);
            // The sheets' objects, read back once they are listed, outlive the files: the editor is left as empty as it was found.
            await tacet.History.WaitTillIdleAsync();
            tacet.FilesContext.Files.Clear();
            var editor = navigation.EditingViewModel.EditorViewModel;
            // The objects are copied into an array first, because deleting them changes the
            // collection that would otherwise be enumerated.
            editor.DeleteCanvasObjects([.. editor.CanvasContext.CanvasObjects]);
            await tacet.ClearWorkAndInstrumentationCommand.Execute();
            await navigation.ForgetHistoryAsync();
        }
    }

    /// <summary>
    /// A five-page score is split at chosen first pages and lands on File naming as three part
    /// files.
    /// </summary>
    [AvaloniaFact]
    public async Task A_score_split_at_chosen_first_pages_lands_as_part_files_on_File_naming()
    {
        var (window, navigation) = await ShowAsync(n => n.SplittingViewModel);
        var splitting = navigation.SplittingViewModel;
        var naming = navigation.FileNamingViewModel;
        var folder = NewFolder();
        var score = MakePdf(folder, "parts.pdf", 5);
        try
        {
            await DropAsync(window, DropTarget(window, splitting), score);
            // The selected file's view model appears only after loading, and its five pages must
            // be present before the split points are set.
            await ProgramUnderTest.WaitUntil(() => splitting.SelectedFileViewModel?.Pages.Count == 5);
            var pages = splitting.SelectedFileViewModel!.Pages;
            // The split is asked for once the pages are drawn, as a user sees them: the worker reads the file while
            // it draws, and on Linux a file held for reading is not waited for.
            await ProgramUnderTest.WaitUntil(() => pages.All(page => !page.ShowsLoading));
            // Marking pages 2 and 3 as first pages splits pages 0 to 4 into [0,1], [2] and [3,4],
            // which gives the page counts 2, 1, 2 asserted below.
            pages[2].IsFirstPageOfFile = true;
            pages[3].IsFirstPageOfFile = true;
            await ProgramUnderTest.WaitUntil(() => splitting.SplitFilesCommand.CanExecute(null));

            splitting.SplitFilesCommand.Execute(null);
            // The parts move to File naming and the splitting list is emptied. Each part exists on
            // disk under the score's name followed by "-Part-" and its number.
            await ProgramUnderTest.WaitUntil(() => naming.Files.Count == 3);
            Assert.Empty(splitting.FilesContext.Files);
            Assert.Equal([2, 1, 2], naming.Files.Select(f => f.PageModels.Count));
            Assert.All(naming.Files, f => Assert.True(File.Exists(f.FullFileName)));
            Assert.Equal(["parts-Part-1.pdf", "parts-Part-2.pdf", "parts-Part-3.pdf"], naming.Files.Select(f => f.FileNameExtension));
        }
        finally
        {
            splitting.FilesContext.Files.Clear();
            await ClearNamingAsync(navigation);
        }
    }

    /// <summary>
    /// Two parts are exported to a folder that already holds "Oboe.pdf". The answer to the replace
    /// question is no, so that file is kept while the other is written encrypted.
    /// </summary>
    [AvaloniaFact]
    public async Task Files_are_exported_to_a_chosen_folder_protected_as_chosen_asking_before_replacing()
    {
        var (window, navigation) = await ShowAsync(n => n.ExportViewModel);
        var export = navigation.ExportViewModel;
        var folder = NewFolder();
        var parts = new[] { MakePdf(folder, "Flute.pdf", 2), MakePdf(folder, "Oboe.pdf", 1) };
        var output = NewFolder();
        // This existing file has the same name as one part, so the export must ask whether to
        // replace it.
        File.WriteAllText(Path.Join(output, "Oboe.pdf"), "kept");
        var asked = new List<string>();
        var told = new List<string>();
        // The picker handler answers with the output folder as a storage folder, so
        // ChooseFolderCommand sets ExportFolder to it.
        using var picker = Asks.ShowFolderPicker.RegisterHandler(async c =>
            c.SetOutput([(await window.StorageProvider.TryGetFolderFromPathAsync(new Uri(output)))!]));
        using var dialogs = Asks.ShowContentDialog.RegisterHandler(c =>
        {
            // The question whether to replace is answered no; the summary is read.
            (c.Input.IsPrimaryButtonEnabled ? asked : told).Add(c.Input.Content);
            c.SetOutput(FAContentDialogResult.None);
        });
        try
        {
            await DropAsync(window, DropTarget(window, export), parts);
            await ProgramUnderTest.WaitUntil(() => export.FilesContext.Files.Count == 2);
            await export.ChooseFolderCommand.Execute();
            Assert.Equal(output, export.ExportFolder);

            // Protection to open needs the password twice, the same.
            export.UsePassword = true;
            export.Password = "open sesame";
            // The confirmation differs by one letter, so the mismatch shows and the export stays
            // disabled until it is corrected.
            export.ConfirmPassword = "open sesam";
            Assert.True(export.ShowPasswordMismatch);
            Assert.False(await export.ExportCommand.CanExecute.FirstAsync());
            export.ConfirmPassword = "open sesame";
            // Restriction adds an owner password and the three permission choices that are checked
            // in the file below.
            export.Restrict = true;
            export.OwnerPassword = "owner";
            export.PermitPrint = false;
            export.PermitCopy = false;
            export.PermitAnnotate = true;
            Assert.True(await export.ExportCommand.CanExecute.FirstAsync());

            await export.ExportCommand.Execute();
            // The file already there is asked about, and kept; the other is written protected.
            Assert.Contains("Oboe.pdf", Assert.Single(asked));
            Assert.Contains("Oboe.pdf", Assert.Single(told));
            Assert.Equal("kept", File.ReadAllText(Path.Join(output, "Oboe.pdf")));
            var exported = Path.Join(output, "Flute.pdf");
            // Opening without a password must fail, which shows the user password was applied.
            Assert.ThrowsAny<Exception>(() => PdfReader.Open(exported, PdfDocumentOpenMode.ReadOnly).Dispose());
            using (var opened = PdfReader.Open(exported, "open sesame", PdfDocumentOpenMode.ReadOnly))
                Assert.Equal(2, opened.PageCount);
            // AES-256, with printing and copying not permitted and annotating permitted (bits 3, 5 and 6 of /P).
            var encryption = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(exported));
            Assert.Contains("/AESV3", encryption);
            // The regex reads the signed /P integer from the raw bytes. Bits 3 and 5 are the
            // values 4 and 16, so "permissions & 20" must be 0, and bit 6 is 32, which must be
            // set.
            var permissions = int.Parse(System.Text.RegularExpressions.Regex.Match(encryption, @"/P\s*(-?\d+)").Groups[1].Value);
            Assert.Equal(0, permissions & (4 | 16));
            Assert.NotEqual(0, permissions & 32);
        }
        finally
        {
            export.FilesContext.Files.Clear();
            await navigation.ForgetHistoryAsync();
        }
    }

    /// <summary>
    /// For each of two catalogues, a search with no match shows the no-results message and a
    /// matching search finds one work. Applying that work fills the composer, the orchestrator and
    /// the sections.
    /// </summary>
    [AvaloniaFact]
    public async Task Each_library_catalogue_finds_the_work_typed_and_applying_it_fills_the_work_and_sections()
    {
        var (window, navigation) = await ShowAsync(n => n.FileNamingViewModel);
        var naming = navigation.FileNamingViewModel;
        var search = naming.DatabaseSearchViewModel;
        var settings = ProgramUnderTest.Current.Container.GetRequiredService<ISettingsService>();
        var catalogues = $"http://127.0.0.1:{ProgramUnderTest.FreePort()}";
        using var catalogueServer = await ProgramUnderTest.StartStandInAsync("LibraryCatalogues", catalogues);
        // Zinfonia is asked through the vendor's API, which hands the search on.
        Environment.SetEnvironmentVariable("ZinfoniaUrl", $"{catalogues}/zinfonia/search");
        using var accountServer = await ProgramUnderTest.StartAccountServerAsync();
        Environment.SetEnvironmentVariable("ZinfoniaUrl", null);
        (string Key, object Value)[] pointedHere =
        [
            ("ApisSettings.HasAv", true), ("ApisSettings.AvBaseUrl", $"{catalogues}/artsvision"),
            ("ApisSettings.HasDaniels", true), ("ApisSettings.DanielsBaseUrl", $"{catalogues}/daniels"),
            ("ApisSettings.HasZinfonia", true),
        ];
        var before = new List<(string, object)>();
        var hadOrchestrator = naming.WorkViewModel.HasOrchestrator;
        foreach (var (key, value) in pointedHere)
        {
            // The current value of each key is read with the type of its new value, so the finally
            // block can save it back unchanged.
            before.Add((key, value is bool ? await settings.ReadSettingAsync<bool>(key) : await settings.ReadSettingAsync<string>(key)));
            await Save(key, value);
        }
        // Save is a local function, which C# lets the loop above call before it is declared.
        Task Save(string key, object value) => value is bool flag
            ? settings.UpdateSettingAsync(key, flag)
            : settings.UpdateSettingAsync(key, (string)value);
        try
        {
            // Initialise is called after the settings change so the search offers the catalogues
            // that the changed settings turned on.
            await search.Initialise();
            var composer = window.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Name == "SearchComposer");
            var title = window.GetLogicalDescendants().OfType<TextBox>().Single(t => t.Name == "SearchTitle");
            var noResults = ProgramUnderTest.Current.Container.GetRequiredService<rallezo.Lang.TranslationSource>()["NoResultsFound"];
            foreach (var catalogue in new[] { LibraryDatabaseType.ArtsVision, LibraryDatabaseType.Daniels })
            {
                // Choosing the catalogue first means both typed searches below go to that
                // catalogue.
                search.SelectedSearchChoice = search.SearchChoices.Single(c => c.LibraryDatabaseType == catalogue);
                // A name with accented letters is asked for as typed; the catalogue holds no such work.
                composer.Text = "Dvořák";
                title.Text = "symphony";
                // The search is started by typing into the text boxes. The test waits for it to
                // finish with the localised no-results text.
                await ProgramUnderTest.WaitUntil(() => !search.IsBusy && search.Message == noResults);

                composer.Text = "mussorgsky";
                title.Text = "pictures";
                await ProgramUnderTest.WaitUntil(() => !search.IsBusy && search.SearchResults.Count == 1);
                Assert.Equal("Pictures at an Exhibition", search.SelectedSearchResult.Title);

                // Applying the single result fills the work. The wait also requires new file names
                // to be built, so the sections are in place before they are checked.
                await search.ApplySearchResultCommand.Execute(search.SelectedSearchResult);
                await ProgramUnderTest.WaitUntil(() => naming.WorkViewModel.Title == "Pictures at an Exhibition"
                                                       && !naming.IsBuildingFileNames && naming.NewFiles.Count > 0);
                Assert.Equal(("Mussorgsky", "Modest"), (naming.WorkViewModel.ComposerLastName, naming.WorkViewModel.ComposerFirstName));
                Assert.Equal(Orchestrator.Yes, naming.WorkViewModel.HasOrchestrator);
                Assert.Contains("Ravel", naming.WorkViewModel.OrchestratorFullNameReverse);
                // The catalogue's parts fill the sections: three of each woodwind, four horns, the strings.
                var filled = naming.Sections.Where(s => s.NumberOfPlayersInSection > 0).ToList();
                // The instrumentation text starts with three of each woodwind and the brass as 4 3
                // 3 1.
                Assert.StartsWith("3 3 3 3 - 4 3 3 1 -", naming.Instrumentation);
                Assert.Equal(16, filled.Count);

                // Both the search fields and the naming form are emptied, so the next catalogue's
                // results are applied to a blank form.
                composer.Text = "";
                title.Text = "";
                await ClearNamingAsync(navigation);
            }
        }
        finally
        {
            // Every setting gets back its value from before, and Initialise then rebuilds the
            // search from those values.
            foreach (var (key, value) in before)
                await Save(key, value);
            await search.Initialise();
            await ProgramUnderTest.Current.Container.GetRequiredService<IAuthService>().SignOutAsync();
            await ClearNamingAsync(navigation);
            naming.WorkViewModel.HasOrchestrator = hadOrchestrator;
            foreach (var server in new[] { catalogueServer, accountServer })
            {
                server.Kill(true);
                await server.WaitForExitAsync();
            }
        }
    }

    /// <summary>
    /// The tacet sheet's template writes in Arial, which this machine lacks: its texts are set to an installed font, as
    /// a user would in the page templates, until the test ends. Gives each text's font before.
    /// </summary>
    private static async Task<Dictionary<Guid, string>> SetTacetSheetFontsAsync(Func<Guid, string> font)
    {
        // A context of its own is taken from the factory and disposed when the method returns.
        await using var db = await ProgramUnderTest.Current.Container
            .GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        var texts = await db.TextFormattingCanvasObjects
            .Where(o => o.TemplateId == DefaultCanvasTemplateSettings.TacetSheetCanvasTemplateId).ToListAsync();
        // The old fonts are captured by id before any change, so the caller can restore them with
        // id => fonts[id].
        var before = texts.ToDictionary(o => o.Id, o => o.Font);
        foreach (var text in texts)
            text.Font = font(text.Id);
        await db.SaveChangesAsync();
        return before;
    }

    /// <summary>The instruments of the players shown in <paramref name="players"/>, as their chips read.</summary>
    private static List<string?> ChipTexts(Control players) =>
        players.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("chipSelect"))
            .Select(b => (b.Content as TextBlock)?.Text).ToList();

    /// <summary>Leaves File naming empty - files, work and instrumentation - with no history.</summary>
    private static async Task ClearNamingAsync(MainNavigationViewModel navigation)
    {
        // Pending history work finishes first, so ClearAll does not interleave with a step that is
        // still being recorded.
        await navigation.EditingViewModel.FilesContext.HistoryContext.WaitTillIdleAsync();
        await navigation.FileNamingViewModel.ClearAllCommand.Execute();
        // The history is forgotten after the clear, so the clear itself cannot be undone in a
        // later test.
        await navigation.ForgetHistoryAsync();
    }

    /// <summary>The program's window showing the tools, with the tab <paramref name="tab"/> picks.</summary>
    private async Task<(MainWindow Window, MainNavigationViewModel Navigation)> ShowAsync(
        Func<MainNavigationViewModel, rallezo.ViewModels.TabViewModelBase> tab)
    {
        var window = await ProgramUnderTest.StartedAsync();
        _host = (MainNavigationHostViewModel)((rallezo.ViewModels.MainWindowViewModel)window.DataContext!).ContentViewModel!;
        // The content is recorded before ShowToolsAsync replaces it. DisposeAsync puts it back.
        _shownBefore = _host.ContentViewModel;
        var navigation = await ProgramUnderTest.ShowToolsAsync();
        // The window takes the program's dialogs once it has loaded; handlers a test adds after that come first.
        await ProgramUnderTest.WaitUntil(() => window.IsLoaded);
        // The tab is selected only after the window has loaded, and the layout pass creates its
        // controls so the logical and visual lookups can find them.
        navigation.SelectedTabViewModel = tab(navigation);
        window.UpdateLayout();
        return (window, navigation);
    }

    /// <summary>The list on <paramref name="tab"/>'s screen that files are dropped on.</summary>
    private static ListBox DropTarget(Window window, object tab) =>
        Reveal(window, window.GetLogicalDescendants().OfType<ListBox>()
            .Single(l => l.DataContext == tab && Interaction.GetBehaviors(l).OfType<ContextDropBehavior>().Any()));

    /// <summary>
    /// Switches to the card that holds <paramref name="control"/>, as the card's switch button does when the window is
    /// too narrow for every card.
    /// </summary>
    private static T Reveal<T>(Window window, T control) where T : Control
    {
        // panes is null when the control is not inside an AdaptivePanePanel, and then the loop
        // does not run. Otherwise the panes are toggled at most three times, stopping as soon as
        // the control is effectively visible.
        var panes = control.FindLogicalAncestorOfType<rallezo.Controls.AdaptivePanePanel>();
        for (var i = 0; i < 3 && !control.IsEffectivelyVisible && panes is not null; i++)
        {
            panes.TogglePaneCommand.Execute().Subscribe();
            window.UpdateLayout();
        }
        return control;
    }

    private static async Task<DragDropEffects> DropAsync(Window window, Control target, params string[] paths)
    {
        // Each path must name an existing file. The null-forgiving operator assumes the storage
        // provider found it.
        var items = new List<Avalonia.Platform.Storage.IStorageItem>();
        foreach (var path in paths)
            items.Add((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(path)))!);
        return await DropAsync(window, target, [.. items]);
    }

    /// <summary>Drags <paramref name="items"/> from outside the program onto <paramref name="target"/> and drops them there.</summary>
    private static Task<DragDropEffects> DropAsync(Window window, Control target, params Avalonia.Platform.Storage.IStorageItem[] items)
    {
        // The transfer carries the items as files, the way a drag from outside the program does.
        var data = new DataTransfer();
        foreach (var item in items)
            data.Add(DataTransferItem.CreateFile(item));
        // Hit-testing goes by what was last rendered.
        window.CaptureRenderedFrame();
        // The point is the target's centre. For a list 300 by 200 it is (150, 100) in the list's
        // coordinates, translated into the window's.
        var point = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        var effects = DragDropEffects.None;
        void Dropped(object? sender, DragEventArgs e) => effects = e.DragEffects;
        // handledEventsToo lets the effects be read even when the list's drop behaviour has
        // already marked the event handled.
        window.AddHandler(DragDrop.DropEvent, Dropped, RoutingStrategies.Bubble, handledEventsToo: true);
        // Enter, over and drop are raised in that order at the same point, with both copy and move
        // offered.
        window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Copy | DragDropEffects.Move, RawInputModifiers.None);
        window.DragDrop(point, RawDragEventType.DragOver, data, DragDropEffects.Copy | DragDropEffects.Move, RawInputModifiers.None);
        window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Copy | DragDropEffects.Move, RawInputModifiers.None);
        // The handler is removed, so later drops do not write into this call's effects variable.
        window.RemoveHandler(DragDrop.DropEvent, Dropped);
        // The raw drag events run synchronously, so the effects are known here and are returned as
        // a completed task.
        return Task.FromResult(effects);
    }

    private static string NewFolder() => Directory.CreateTempSubdirectory("rallezo-files-").FullName;

    /// <summary>A PDF of <paramref name="pages"/> A4 pages, each marked with its number.</summary>
    private static string MakePdf(string folder, string name, int pages, string? password = null, (string Key, string Value)? info = null)
    {
        using var document = new PdfDocument();
        for (var i = 0; i < pages; i++)
        {
            var page = document.AddPage();
            using var graphics = XGraphics.FromPdfPage(page);
            // Each page gets a bar at its own height, 60 + 40i. The page with i = 2, for example,
            // has its bar at 140, so the pages differ.
            graphics.DrawRectangle(XBrushes.Black, 60, 60 + 40 * i, 200, 20);
        }
        // A document information entry is written only when one is given.
        if (info is { } entry)
            document.Info.Elements.SetString(entry.Key, entry.Value);
        // Only a user password is set, so opening the file requires it.
        if (password is not null)
            document.SecuritySettings.UserPassword = password;
        var path = Path.Join(folder, name);
        document.Save(path);
        return path;
    }
}
