/*
 * End-to-end tests that drive the running program's Printing screen and Settings through their
 * view models, print into a spool folder of their own, and check the spooled PDFs by rendering
 * them. InitializeAsync points the program at one printer and that folder through environment
 * variables, opens the Printing tab and records every content dialog as a message that is answered
 * Primary. A test writes configurations with ConfigureAsync, builds test PDFs with MakePdf, loads
 * them with PrintingWithAsync and then prints. Jobs and Bars read back what was spooled.
 * DisposeAsync resets the database rows, settings and navigation that the tests touched.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using rallezo.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Domain.Entities.Canvas;
using rallezo.Interactions;
using rallezo.Models;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Mac.Printing;
using rallezo.Services.Metadata;
using rallezo.Services.Pdf;
using rallezo.Services.Printing;
using rallezo.Services.Settings;
using rallezo.Services.SettingsExchange;
using rallezo.Services.SettingsExchange.Models;
using RxVoid = ReactiveUI.Primitives.RxVoid;
using rallezo.ViewModels;
using rallezo.ViewModels.Navigation;
using rallezo.ViewModels.Settings.Printer;
using rallezo.Views.Settings.Printer;
using System.Reactive.Threading.Tasks;
using ReactiveUI;
using SkiaSharp;
using System.Reactive.Linq;
using Xunit;
using FluentAvalonia.UI.Controls;

namespace rallezo.Tests.App;

/// <summary>
/// Printing through the program's print chain to the Apple stand-in's spooling printer. Each test starts from print
/// configurations as macOS saves them (printer name and the preset archived by the stand-in's print panel), written
/// into the program's database, and removes them, its files and its spooled jobs again.
/// </summary>
public sealed class PrintingTests : IAsyncLifetime
{
    /// <summary>
    /// The printer name listed to the program, which is also the name of the spool subfolder its
    /// jobs land in.
    /// </summary>
    private const string Printer = "Spool Printer";
    /// <summary>
    /// Ids of the built-in papers, used to select a paper on the screen and to find its
    /// configurations in the database.
    /// </summary>
    private static readonly Guid A4 = BuiltInPapers.A4.Id;
    private static readonly Guid A3 = BuiltInPapers.A3.Id;
    private static readonly Guid A5 = BuiltInPapers.A5.Id;

    /// <summary>
    /// Resolved on each use from the running program, so services always come from its current
    /// container.
    /// </summary>
    private static IServiceProvider Container => ProgramUnderTest.Current.Container;

    /// <summary>
    /// Each test instance gets a fresh folder under the program's app data, named "print-" plus the
    /// first 8 hex digits of a new GUID, so spooled jobs of different tests never mix.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(Path.Join(ProgramUnderTest.AppData, "print-" + Guid.NewGuid().ToString("N")[..8])).FullName;
    /// <summary>
    /// Jobs for Printer are expected under &lt;folder&gt;/spool/&lt;printer name&gt;, the spool
    /// root set in InitializeAsync plus the printer's name.
    /// </summary>
    private string Spool => Path.Join(_folder, "spool", Printer);
    /// <summary>
    /// Text of every content dialog the program raised during the test; an empty list means the
    /// print ran without a message.
    /// </summary>
    private readonly List<string> _messages = [];
    /// <summary>
    /// Ids of configurations ConfigureAsync had to create, so that DisposeAsync deletes exactly
    /// these and only resets the seeded ones.
    /// </summary>
    private readonly List<Guid> _added = [];
    /// <summary>
    /// Set by UseInstalledFontForCopyLabelsAsync, so that DisposeAsync puts the desk-numbers font
    /// back to Arial only when it was changed.
    /// </summary>
    private bool _restoreFont;
    /// <summary>
    /// Registration of the dialog handler, disposed first in DisposeAsync so later tests get their
    /// own.
    /// </summary>
    private IDisposable? _dialogs;
    private MainNavigationViewModel _nav = null!;
    private MainNavigationHostViewModel _host = null!;
    /// <summary>
    /// The host's content before the test, restored in DisposeAsync so the next test finds the
    /// window as it was.
    /// </summary>
    private INavigationViewModelBase _shownBefore = null!;

    public async ValueTask InitializeAsync()
    {
        // Both variables are set before the program is reached, naming the printers it lists and
        // the root folder it spools into; DisposeAsync clears both.
        Environment.SetEnvironmentVariable("RALLEZO_PRINTERS", Printer);
        Environment.SetEnvironmentVariable("RALLEZO_PRINT_SPOOL", Path.Join(_folder, "spool"));
        // StartedAsync hands back the program's main window; its view model holds the navigation
        // host swapped between tools and Settings.
        var window = await ProgramUnderTest.StartedAsync();
        _host = (MainNavigationHostViewModel)((MainWindowViewModel)window.DataContext!).ContentViewModel!;
        _shownBefore = _host.ContentViewModel;
        // ShowToolsAsync brings up the tools navigation, whose tabs include Printing and File
        // naming.
        _nav = await ProgramUnderTest.ShowToolsAsync();
        // The Printing screen, shown as choosing its tab shows it.
        _nav.SelectedTabViewModel = _nav.PrintingViewModel;
        (await ProgramUnderTest.StartedAsync()).UpdateLayout();
        // The program's messages are read here instead of waiting for someone to close them: the window's own handler,
        // registered once it is loaded, is passed over for this newer one.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        // The layout pass and the background-priority dispatch above let the window finish loading
        // before this handler is registered, so this handler, as the newest, is the one that
        // answers.
        _dialogs = Interactions.Interactions.ShowContentDialog.RegisterHandler(context =>
        {
            // The dialog text is kept for assertions, and answering Primary lets the program
            // continue as if the user had confirmed.
            _messages.Add(context.Input.Content);
            context.SetOutput(FAContentDialogResult.Primary);
        });
    }

    public async ValueTask DisposeAsync()
    {
        // Removed first so no dialog raised during cleanup is recorded or answered by this test.
        _dialogs?.Dispose();
        var main = (MainWindowViewModel)(await ProgramUnderTest.StartedAsync()).DataContext!;
        // A test that left Settings open, or whose save failed, is cancelled back out before the
        // tools are reset.
        if (main.ContentViewModel is SettingsNavigationHostViewModel settings)
            await settings.SettingsNavigationViewModel.CancelCommand.Execute();
        // Empties the file list and resets the screen's choices, so the next test starts with no
        // files.
        await ClearAsync(_nav.PrintingViewModel);
        _nav.SelectedTabViewModel = _nav.FileNamingViewModel;
        _host.ContentViewModel = _shownBefore;
        await using var db = await Db();
        // Configurations this test added, and any on the "Part sheets" paper the settings test
        // creates, are deleted before that paper, so no configuration is left on a removed paper.
        await db.PrintConfigurations.Where(c => _added.Contains(c.Id) || c.Paper!.Name == "Part sheets").ExecuteDeleteAsync();
        await db.Papers.Where(p => p.Name == "Part sheets").ExecuteDeleteAsync();
        // Every remaining configuration loses its archived print info and goes back to
        // driver-managed imposition, because ConfigureAsync may have written both onto seeded
        // rows.
        await db.PrintConfigurations.ExecuteUpdateAsync(c => c
            .SetProperty(x => x.MacArchivedPrintInfo, (byte[]?)null)
            .SetProperty(x => x.ImpositionMode, ImpositionMode.DriverManaged));
        if (_restoreFont)
            await DeskNumbers(db).ExecuteUpdateAsync(o => o.SetProperty(x => x.Font, "Arial"));
        Environment.SetEnvironmentVariable("RALLEZO_PRINTERS", null);
        Environment.SetEnvironmentVariable("RALLEZO_PRINT_SPOOL", null);
    }

    [AvaloniaFact]
    public async Task Single_sided_prints_each_ticked_file_as_its_own_job_of_its_pages()
    {
        // The configuration has to be written before printing; without it the print only reports
        // what to configure (see the test without a configuration).
        await ConfigureAsync(A4, PrintType.SingleSided);
        var settings = Container.GetRequiredService<ISettingsService>();
        // Turned on so that printing writes the chosen settings into each file, which the last
        // assertion reads back.
        await settings.UpdateSettingAsync("PrintSettings.SaveToMetadataOnPrint", true);
        // Two 2-page PDFs, both ticked, printed single-sided on A4 with one copy each.
        var printing = await PrintingWithAsync(A4, PrintType.SingleSided, MakePdf("one", 2), MakePdf("two", 2));
        // Checks that the Printing view really is on screen and bound to the same view model the
        // test drives.
        var view = Assert.Single((await ProgramUnderTest.StartedAsync()).GetVisualDescendants().OfType<PrintingView>());
        Assert.Same(printing, view.DataContext);

        await printing.PrintCommand.Execute();
        // Turned back off right after printing so that later tests do not write metadata into
        // their files.
        await settings.UpdateSettingAsync("PrintSettings.SaveToMetadataOnPrint", false);

        Assert.Empty(_messages);
        // One job per file and copy, named after the file and "Copy 1"; Jobs returns the names
        // sorted.
        Assert.Equal(["one.pdf - Copy 1.pdf", "two.pdf - Copy 1.pdf"], Jobs());
        // Each job holds its file's two pages in order: page 1 with one tenth covered, page 2 with
        // two tenths.
        foreach (var job in Jobs())
            Assert.Equal([[1], [2]], Bars(job, 1, portrait: true));
        // The progress bar ends full once every job has been sent.
        Assert.Equal(100, printing.ProgressBarValue);
        // The settings printed with were saved into the files.
        var metadata = Container.GetRequiredService<IMetadataService>();
        // The metadata service reads the print type back from each file, which the print wrote
        // there.
        Assert.All(printing.FilesContext.Files, file => Assert.Equal(PrintType.SingleSided, metadata.ReadMetadataProperties(file)!.PrintType));
    }

    [AvaloniaFact]
    public async Task Double_sided_prints_the_pages_in_one_job_and_the_foldouts_single_sided()
    {
        await ConfigureAsync(A4, PrintType.DoubleSidedLongEdge);
        await ConfigureAsync(A4, PrintType.SingleSided);
        // Both a double-sided and a single-sided A4 configuration are configured above, since the
        // foldout page goes to the single-sided queue.
        var printing = await PrintingWithAsync(A4, PrintType.DoubleSidedLongEdge, MakePdf("part", 4));
        // Page 3 of the 4 is marked as a foldout, so it is taken out of the double-sided job.
        printing.FilesContext.Files[0].FoldoutPagesString = "3";

        // Printed with the screen's shortcut, from within the screen.
        var window = await ProgramUnderTest.StartedAsync();
        // Focusing an enabled button inside the PrintingView puts keyboard focus in the screen, so
        // Ctrl+Enter reaches the screen's shortcut.
        window.GetVisualDescendants().OfType<PrintingView>().Single().GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyEnabled).Focus();
        // A press and release of Ctrl+Enter is sent to the window as the keyboard would send it.
        window.KeyPress(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
        window.KeyRelease(Key.Enter, RawInputModifiers.Control, PhysicalKey.Enter, null);
        // The key press returns no task, so the test polls until both jobs have been spooled.
        await ProgramUnderTest.WaitUntil(() => Jobs().Length == 2);
        // Then it polls the print command's executing state until the run has finished, so
        // progress and messages are final.
        await ProgramUnderTest.WaitUntil(() => !printing.PrintCommand.IsExecuting.FirstAsync().Wait());

        Assert.Empty(_messages);
        // The double-sided pages go into one job and the foldout into a second job with " (2)"
        // added to its name.
        Assert.Equal(["part.pdf - Copy 1 (2).pdf", "part.pdf - Copy 1.pdf"], Jobs());
        // The double-sided queue prints before the single-sided one.
        Assert.True(File.GetLastWriteTimeUtc(Path.Join(Spool, Jobs()[1])) <= File.GetLastWriteTimeUtc(Path.Join(Spool, Jobs()[0])));
        // The job without the suffix holds pages 1, 2 and 4 in order, skipping the foldout.
        Assert.Equal([[1], [2], [4]], Bars(Jobs()[1], 1, portrait: true));
        // The suffixed job holds only page 3, on its own portrait A4 sheet.
        Assert.Equal([[3]], Bars(Jobs()[0], 1, portrait: true));
    }

    [AvaloniaFact]
    public async Task A_booklet_the_program_imposes_prints_folded_sheet_sides_in_booklet_order()
    {
        // ApplicationManaged imposition makes the program lay out the booklet itself instead of
        // leaving it to the driver.
        await ConfigureAsync(A4, PrintType.Booklet, ImpositionMode.ApplicationManaged);
        await ConfigureAsync(A5, PrintType.SingleSided);
        // Six pages round up to eight booklet pages, two of them blank, printed on two sheets of
        // two landscape sides each.
        var printing = await PrintingWithAsync(A4, PrintType.Booklet, MakePdf("booklet", 6));

        await printing.PrintCommand.Execute();

        Assert.Empty(_messages);
        // Six pages and two blanks on two sheets: front 8|1, back 2|7, front 6|3, back 4|5.
        Assert.Equal([[0, 1], [2, 0], [6, 3], [4, 5]], Bars(Single(Jobs()), 2, portrait: false));
    }

    [AvaloniaFact]
    public async Task A_booklet_the_driver_imposes_gets_its_pages_in_reading_order()
    {
        await ConfigureAsync(A4, PrintType.Booklet);
        await ConfigureAsync(A5, PrintType.SingleSided);
        var printing = await PrintingWithAsync(A4, PrintType.Booklet, MakePdf("booklet", 4));

        await printing.PrintCommand.Execute();

        Assert.Empty(_messages);
        // With driver-managed imposition the four pages reach the driver unchanged, one portrait
        // page each, in reading order.
        Assert.Equal([[1], [2], [3], [4]], Bars(Single(Jobs()), 1, portrait: true));
    }

    [AvaloniaFact]
    public async Task Two_up_the_program_imposes_puts_two_pages_a_landscape_side()
    {
        // The program imposes the layout itself, putting two pages side by side on each landscape
        // A4 side.
        await ConfigureAsync(A4, PrintType.TwoUp, ImpositionMode.ApplicationManaged);
        var printing = await PrintingWithAsync(A4, PrintType.TwoUp, MakePdf("twoup", 3));

        await printing.PrintCommand.Execute();

        Assert.Empty(_messages);
        // Three pages need two sides: pages 1|2 on the first, and page 3 beside a blank half (0)
        // on the second.
        Assert.Equal([[1, 2], [3, 0]], Bars(Single(Jobs()), 2, portrait: false));
    }

    [AvaloniaFact]
    public async Task Accordion_prints_page_pairs_two_up_and_the_odd_page_single_on_half_size_paper()
    {
        // Accordion uses the A4 two-up configuration for page pairs and the A5 single-sided one
        // for the leftover page.
        await ConfigureAsync(A4, PrintType.TwoUp);
        await ConfigureAsync(A5, PrintType.SingleSided);
        // Five pages make two pairs, 1-2 and 3-4, and a single odd page 5.
        var printing = await PrintingWithAsync(A4, PrintType.Accordion, MakePdf("accordion", 5));

        await printing.PrintCommand.Execute();

        Assert.Empty(_messages);
        // Two jobs come out, the suffixed one holding the odd page.
        Assert.Equal(["accordion.pdf - Copy 1 (2).pdf", "accordion.pdf - Copy 1.pdf"], Jobs());
        // The pairs go to the driver-managed two-up job in reading order, as four portrait pages.
        Assert.Equal([[1], [2], [3], [4]], Bars(Jobs()[1], 1, portrait: true));
        // The odd fifth page is printed in its own job.
        Assert.Equal([[5]], Bars(Jobs()[0], 1, portrait: true));
    }

    [AvaloniaFact]
    public async Task Without_a_configuration_for_the_paper_and_type_print_names_what_to_configure_and_prints_nothing()
    {
        // The configurations as the program seeds them here: a printer name but no preset from the print panel.
        var printing = await PrintingWithAsync(A4, PrintType.SingleSided, MakePdf("one", 2), MakePdf("two", 2));

        await printing.PrintCommand.Execute();

        // Exactly one message is raised, naming the missing print type and paper pair.
        var message = Assert.Single(_messages);
        // The message names the print type and paper that still need a configuration.
        Assert.Contains("Print type on paper: Single sided, A4", message);
        Assert.Empty(Jobs());
    }

    [AvaloniaFact]
    public async Task A_page_too_large_to_draw_ends_the_print_with_a_message_naming_file_and_page()
    {
        await ConfigureAsync(A4, PrintType.SingleSided);
        // Pages of 3000 by 3000 points, far beyond A4's 595 by 842, which the print is expected to
        // reject.
        var printing = await PrintingWithAsync(A4, PrintType.SingleSided, MakePdf("huge", 2, width: 3000, height: 3000));

        await printing.PrintCommand.Execute();

        // Printing stops at the first page with this exact message, and nothing reaches the spool.
        Assert.Equal(["Page 1 of huge.pdf is too large to print."], _messages);
        Assert.Empty(Jobs());
    }

    [AvaloniaFact]
    public async Task Saved_print_settings_are_read_back_from_the_file_when_it_is_opened_again()
    {
        var settings = Container.GetRequiredService<ISettingsService>();
        // With PreferMetadata on, settings stored in a file win over defaults when the file is
        // loaded; it is turned off again in finally.
        await settings.UpdateSettingAsync("PrintSettings.PreferMetadata", true);
        try
        {
            var path = MakePdf("part", 4);
            var printing = await PrintingWithAsync(A3, PrintType.Booklet, path);
            var file = printing.FilesContext.Files[0];
            file.NumCopies = 3;
            file.PagesToPrintString = "2-4";

            // The command is exposed under a wider type, so it is cast to its ReactiveCommand type
            // to be executed and awaited.
            await ((ReactiveCommand<RxVoid, RxVoid>)printing.SaveMetadataCommand).Execute();
            // The same path is cleared and added again, so the values below can only come from
            // what was saved into the file.
            await ClearAsync(printing);
            await AddAsync(printing, path);

            Assert.Empty(_messages);
            file = printing.FilesContext.Files[0];
            // Copies, print type, paper and page range all come back as saved: 3, Booklet, A3,
            // "2-4".
            Assert.Equal((3, PrintType.Booklet, A3, "2-4"), (file.NumCopies, file.SelectedPrintType, file.PrintedPageSize!.Id, file.PagesToPrintString));
        }
        finally
        {
            await settings.UpdateSettingAsync("PrintSettings.PreferMetadata", false);
        }
    }

    [AvaloniaFact]
    public void A_part_number_range_names_the_parts_to_print()
    {
        // A range string of single numbers and dashed spans, here "1-3, 5", expands to the part
        // numbers 1, 2, 3 and 5.
        var file = new FileModel { PartNumbersToPrintString = "1-3, 5" };
        Assert.Equal([1, 2, 3, 5], file.PartNumbersToPrint);
    }

    [AvaloniaFact]
    public void A_copy_total_the_section_s_number_does_not_offer_falls_back_to_one_it_offers()
    {
        // Covers no total at all and two explicit totals against the same desk style with
        // in-section part numbering.
        foreach (var total in new CopyTotal?[] { null, CopyTotal.Played, CopyTotal.Part })
        {
            var numbering = new CopyNumbering(CopyNumberStyle.CopyNumberDesk, CopyPartNumberSource.CopyPartNumberInSection, Total: total);
            // Whatever total was asked for, the effective one must be among those offered for this
            // style and number source.
            Assert.Contains(numbering.EffectiveTotal, CopyTotals.Offered(numbering.Style, numbering.Number));
        }
    }

    [AvaloniaFact]
    public async Task Copy_labels_are_previewed_for_numbered_files_edited_for_one_file_with_its_preview_and_set_for_all()
    {
        await UseInstalledFontForCopyLabelsAsync();
        // bars: false leaves the pages blank, so only a drawn copy label would make them dark.
        var printing = await PrintingWithAsync(A4, PrintType.SingleSided, MakePdf("one", 1, bars: false), MakePdf("two", 1, bars: false));
        printing.AllCopies = 2;
        // Numbering every file runs without being awaited, so the summaries are polled for below;
        // with two copies each file reads "1/2 – 2/2".
        printing.NumberAllCommand.Execute(true);
        FileModel one = printing.FilesContext.Files[0], two = printing.FilesContext.Files[1];
        await ProgramUnderTest.WaitUntil(() => one.CopyLabelsSummary == "1/2 – 2/2" && two.CopyLabelsSummary == "1/2 – 2/2");

        // The editor is for file one only and is disposed at the end of the block; its edits show
        // on that file at once.
        using (var editor = printing.CopyNumbersFor(one)!)
        {
            await ProgramUnderTest.WaitUntil(() => editor.Preview is not null);
            editor.Prefix = "A";
            await ProgramUnderTest.WaitUntil(() => one.CopyLabelsSummary == "A1/2 – A2/2");
            // Stepping the preview to the next copy shows copy 2 with the prefix applied.
            await editor.NextPreviewCommand.Execute();
            Assert.Equal(("A2/2", "Copy 2 of 2"), (editor.PreviewLabel, editor.PreviewPosition));
            Assert.False(editor.IsPreviewUnavailable);
        }
        // File two keeps the unprefixed labels, since the editor was only for file one.
        Assert.Equal("1/2 – 2/2", two.CopyLabelsSummary);

        // SetAllCopyNumbers edits every file together; its Prefix takes effect once ApplyCommand
        // runs.
        var all = printing.SetAllCopyNumbers();
        all.Prefix = "Vn ";
        await all.ApplyCommand.Execute();
        await ProgramUnderTest.WaitUntil(() => one.CopyLabelsSummary == "Vn 1/2 – Vn 2/2" && two.CopyLabelsSummary == "Vn 1/2 – Vn 2/2");

        // Going through the part style and back to desk, after choosing in-section numbering, must
        // still leave a total that the desk style offers.
        var desks = printing.SetAllCopyNumbers();
        desks.Style = CopyNumberStyle.CopyNumberPart;
        desks.Number = CopyPartNumberSource.CopyPartNumberInSection;
        desks.Style = CopyNumberStyle.CopyNumberDesk;
        Assert.Contains(desks.Total, CopyTotals.Offered(desks.Style, desks.Number));
    }

    [AvaloniaFact]
    public async Task Copy_labels_are_drawn_on_the_first_page_of_each_printed_copy()
    {
        // A single-sided A4 configuration plus an installed font, so the labels are drawn and
        // visible in the rendered jobs.
        await ConfigureAsync(A4, PrintType.SingleSided);
        await UseInstalledFontForCopyLabelsAsync();
        var printing = await PrintingWithAsync(A4, PrintType.SingleSided, MakePdf("part", 2, bars: false));
        printing.AllCopies = 2;
        printing.NumberAllCommand.Execute(true);
        await ProgramUnderTest.WaitUntil(() => printing.FilesContext.Files[0].CopyLabelsSummary == "1/2 – 2/2");

        await printing.PrintCommand.Execute();

        Assert.Empty(_messages);
        // Two copies of the one file make two jobs, Copy 1 and Copy 2.
        Assert.Equal(["part.pdf - Copy 1.pdf", "part.pdf - Copy 2.pdf"], Jobs());
        var labels = Jobs().Select(job =>
        {
            // Each job is rendered with PdfiumLight at 36 dpi, half of the 72 points per inch, so
            // an A4 page is about 298 by 421 pixels.
            using var document = new PdfiumLight.PdfDocument(Path.Join(Spool, job));
            // The second page must have no dark pixels: the label is drawn only on each copy's
            // first page.
            using (var second = document.GetPage(1))
            using (var blank = second.RenderSkia(36, PdfiumLight.PdfRenderFlags.CorrectFromDpi))
                Assert.Empty(Dark(blank, new SKRectI(0, 0, blank.Width, blank.Height)));
            using var first = document.GetPage(0);
            using var bitmap = first.RenderSkia(36, PdfiumLight.PdfRenderFlags.CorrectFromDpi);
            // The label box, 40 by 15 mm, sits at the middle of the page's left edge.
            var box = new SKRectI(0, bitmap.Height / 2 - 11, 57, bitmap.Height / 2 + 11);
            // At 36 dpi 40 mm is about 57 px and 15 mm about 21 px, hence the 57 by 22 px box;
            // every dark pixel on the page must fall inside it.
            Assert.Equal(Dark(bitmap, new SKRectI(0, 0, bitmap.Width, bitmap.Height)), Dark(bitmap, box));
            return Dark(bitmap, box);
        }).ToArray();
        // The first copy's label has to draw something.
        Assert.NotEmpty(labels[0]);
        // The two copies' labels differ in pixels, as 1/2 and 2/2 differ in text.
        Assert.NotEqual(labels[0], labels[1]);
    }

    [AvaloniaFact]
    public async Task Printer_settings_edit_papers_and_configurations_through_their_dialogs_test_print_and_save()
    {
        const string second = "Second Printer";
        // Printers are separated by ';', here the spool printer and a second one.
        Environment.SetEnvironmentVariable("RALLEZO_PRINTERS", $"{Printer};{second}");
        var (settings, printer) = await OpenPrinterSettingsAsync();
        // The settings list the printers sorted by name, "Second Printer" before "Spool Printer",
        // while single-printer mode keeps Printer selected.
        Assert.Equal([second, Printer], printer.Printers);
        Assert.Equal(Printer, printer.SinglePrinterModeSelectedPrinter);

        // InDialogAsync runs the command, fills the dialog's view model with the given action and
        // confirms it; two custom papers are added this way.
        await ProgramUnderTest.InDialogAsync<AddOrEditPaperDialogViewModel>(printer.AddOrEditCustomPaperCommand.Execute(null),
            paper => (paper.Name, paper.WidthMillimeters, paper.HeightMillimeters) = ("Parts", 230, 310));
        await ProgramUnderTest.InDialogAsync<AddOrEditPaperDialogViewModel>(printer.AddOrEditCustomPaperCommand.Execute(null),
            paper => (paper.Name, paper.WidthMillimeters, paper.HeightMillimeters) = ("Scrap", 100, 100));
        // Scrap is removed again, and the final assertion checks it never reaches the database.
        await printer.RemoveCustomPaperCommand.Execute(printer.InUsePapers.Single(p => p.Name == "Scrap"));
        // Passing an existing paper to the same command edits it, renaming Parts to "Part sheets",
        // the name DisposeAsync cleans up by.
        await ProgramUnderTest.InDialogAsync<AddOrEditPaperDialogViewModel>(printer.AddOrEditCustomPaperCommand.Execute(printer.InUsePapers.Single(p => p.Name == "Parts")),
            paper => paper.Name = "Part sheets");
        // The renamed paper has its own group, to which a single-sided and a double-sided
        // long-edge configuration are added.
        var group = printer.PaperConfigurationGroups.Single(g => g.Paper.Name == "Part sheets");
        foreach (var type in new[] { PrintType.SingleSided, PrintType.DoubleSidedLongEdge })
            await ProgramUnderTest.InDialogAsync<AddPrintConfigurationDialogViewModel>(printer.AddConfigurationForPaperCommand.Execute(group),
                dialog => dialog.SelectedPrintType = dialog.AvailablePrintTypes.Single(option => option.Value == type));
        var configurations = printer.PrintConfigurations.Where(c => c.PaperModel.Name == "Part sheets").ToList();
        // The double-sided configuration is removed at once, so the saved paper must end with its
        // DoubleLong flag off.
        await printer.RemovePrintConfigurationCommand.Execute(configurations.Single(c => c.PrintType == PrintType.DoubleSidedLongEdge));
        var configuration = configurations.Single(c => c.PrintType == PrintType.SingleSided);
        // The new single-sided configuration has no print preset yet, so it only becomes invalid
        // once it has been checked.
        await ProgramUnderTest.WaitUntil(() => !configuration.IsCurrentlyValid);

        // The driver's print settings, from the stand-in's print panel, make the configuration valid for its printer.
        configuration.SelectedPrinter = second;
        // Opening the print settings for the configuration stores a preset for the chosen second
        // printer, which makes it valid.
        await printer.OpenPrintSettingsCommand.Execute(configuration);
        await ProgramUnderTest.WaitUntil(() => configuration.IsCurrentlyValid);
        Assert.Equal(second, configuration.MacPrintPreset!.PrinterName);

        // A test print of the configuration must spool into the second printer's folder, not
        // Printer's.
        await printer.PrintTestPrintCommand.Execute(configuration);
        Assert.Empty(_messages);
        // Exactly one job; the 8-page count is what the program's test print produces.
        var job = Assert.Single(Directory.GetFiles(Path.Join(_folder, "spool", second)));
        using (var pdf = PdfReader.Open(job, PdfDocumentOpenMode.Import))
            Assert.Equal(8, pdf.PageCount);

        // Saving closes Settings on success; on failure it raises messages, which the wait below
        // also accepts.
        await settings.SettingsNavigationViewModel.SaveSettingsCommand.Execute();
        var main = (MainWindowViewModel)(await ProgramUnderTest.StartedAsync()).DataContext!;
        // Saved, Settings closes back to the tools, or names the tabs it couldn't save.
        await ProgramUnderTest.WaitUntil(() => main.ContentViewModel is MainNavigationHostViewModel { ContentViewModel: MainNavigationViewModel } || _messages.Count > 0);
        // No message may name the printer tab's header, which would mean the printer settings
        // failed to save.
        Assert.DoesNotContain(_messages, message => message.Contains(printer.Header!));
        await using var db = await Db();
        var saved = await db.Papers.SingleAsync(p => p.Name == "Part sheets");
        // Width 230, height 310, single-sided on and double long-edge off, and no Scrap paper in
        // the database.
        Assert.Equal((230, 310, true, false, false), (saved.WidthMm, saved.HeightMm, saved.Single, saved.DoubleLong, await db.Papers.AnyAsync(p => p.Name == "Scrap")));
        // The saved single-sided configuration carries the printer chosen for multi-printer mode.
        Assert.Equal(second, (await db.PrintConfigurations.SingleAsync(c => c.PaperId == saved.Id && c.PrintType == PrintType.SingleSided)).MultiPrinterModePrinterName);
    }

    [AvaloniaFact]
    public async Task Print_defaults_per_section_and_part_are_saved_and_applied_to_named_files_and_their_print()
    {
        // The flute section's defaults are snapshotted without tracking, so finally can write the
        // old values back.
        var flute = Sections.FluteSectionId;
        SectionPrintDefault before;
        await using (var db = await Db())
            before = await db.SectionPrintDefaults.AsNoTracking().SingleAsync(d => d.SectionId == flute);
        try
        {
            var (settings, defaults) = await OpenSettingsAsync<PrintDefaultSettingsViewModel>("PrintDefaultSettings");
            // Rows load asynchronously, so the test waits for them before picking the flute row.
            await ProgramUnderTest.WaitUntil(() => defaults.Rows.Count > 0);
            Assert.Single((await ProgramUnderTest.StartedAsync()).GetVisualDescendants().OfType<PrintDefaultSettingsView>());
            var section = defaults.Rows.OfType<SectionPrintViewModel>().Single(row => row.SectionPrintModel.SectionId == flute);
            section.SectionPrintModel.NumCopies = 2;
            section.SectionPrintModel.SelectedPrintType = PrintType.DoubleSidedLongEdge;
            section.SectionPrintModel.PrintedPageSize = defaults.PaperModels.Single(p => p.Id == A4);
            // The bumper added here gets 3 copies and the override is for part 2 with 1 copy; a
            // score row is added as well.
            await section.AddBumperCommand.Execute();
            section.LastAdded!.Copies = 3;
            await section.AddOverrideCommand.Execute();
            (section.LastAdded!.PartNumber, section.LastAdded.Copies) = (2, 1);
            await section.AddScoreCommand.Execute();
            // None of the added rows may count as a duplicate, or the save would not go through as
            // expected.
            Assert.False(section.HasDuplicates);

            // Saving either closes Settings or raises messages, the same check as in the printer
            // settings test.
            await settings.SettingsNavigationViewModel.SaveSettingsCommand.Execute();
            var main = (MainWindowViewModel)(await ProgramUnderTest.StartedAsync()).DataContext!;
            await ProgramUnderTest.WaitUntil(() => main.ContentViewModel is MainNavigationHostViewModel { ContentViewModel: MainNavigationViewModel } || _messages.Count > 0);
            Assert.DoesNotContain(_messages, message => message.Contains(defaults.Header!));
            // The bumper, the override and the score are stored as three part print overrides of
            // the flute section.
            await using (var db = await Db())
                Assert.Equal(3, await db.PartPrintOverrides.CountAsync(o => o.SectionPrintDefault.SectionId == flute));
            // If Settings stayed open it is cancelled, and its messages are cleared so that the
            // assertion after printing sees only the print's messages.
            if (main.ContentViewModel is SettingsNavigationHostViewModel open)
                await open.SettingsNavigationViewModel.CancelCommand.Execute();
            _messages.Clear();

            // Files named as the flute parts take their section's defaults, part by part.
            await ConfigureAsync(A4, PrintType.DoubleSidedLongEdge);
            var printing = _nav.PrintingViewModel;
            // Two PDFs named as the flute parts, ending in "Flute 1" and "Flute 2", added as
            // dropping them would.
            await AddAsync(printing, MakePdf("05_Beethoven, Ludwig_Symphony 5_Breitkopf_Flute 1", 2), MakePdf("06_Beethoven, Ludwig_Symphony 5_Breitkopf_Flute 2", 2));
            // Flute 1 comes in with 3 copies and Flute 2, the part with the override, with 1; both
            // take double-sided A4 from the section.
            Assert.Equal([(3, PrintType.DoubleSidedLongEdge, A4), (1, PrintType.DoubleSidedLongEdge, A4)],
                printing.FilesContext.Files.Select(f => (f.NumCopies, f.SelectedPrintType!.Value, f.PrintedPageSize!.Id)));

            await printing.PrintCommand.Execute();

            Assert.Empty(_messages);
            // One job per copy: 3 plus 1 makes 4 jobs, 3 of them for Flute 1.
            Assert.Equal(4, Jobs().Length);
            Assert.Equal(3, Jobs().Count(job => job.Contains("Flute 1")));
        }
        finally
        {
            // Every flute override is deleted and the section's copies, print type and paper are
            // set back to the snapshot.
            await using var db = await Db();
            await db.PartPrintOverrides.Where(o => o.SectionPrintDefault.SectionId == flute).ExecuteDeleteAsync();
            await db.SectionPrintDefaults.Where(d => d.Id == before.Id).ExecuteUpdateAsync(d => d
                .SetProperty(x => x.DefaultNumCopies, before.DefaultNumCopies)
                .SetProperty(x => x.DefaultPrintType, before.DefaultPrintType)
                .SetProperty(x => x.PaperId, before.PaperId));
        }
    }

    [AvaloniaFact]
    public async Task Importing_settings_checks_each_print_configuration_s_printer_and_preset_on_this_machine()
    {
        const string gone = "Old Printer";
        // The export machine knows both printers, so the double-sided configuration can be tied to
        // the one that will be gone.
        Environment.SetEnvironmentVariable("RALLEZO_PRINTERS", $"{Printer};{gone}");
        await ConfigureAsync(A4, PrintType.SingleSided);
        await ConfigureAsync(A4, PrintType.DoubleSidedLongEdge, printer: gone);
        await ConfigureAsync(A3, PrintType.Booklet);
        // The A3 booklet configuration gets bytes that are no archive, which the import must
        // report as an invalid payload.
        await using (var db = await Db())
            await db.PrintConfigurations.Where(c => c.PaperId == A3 && c.PrintType == PrintType.Booklet)
                .ExecuteUpdateAsync(c => c.SetProperty(x => x.MacArchivedPrintInfo, "not an archive"u8.ToArray()));
        using var package = new MemoryStream();
        // Settings, printing included, are exported into memory and then read back in place.
        await Container.GetRequiredService<ISettingsExportService>().ExportAsync(package, new SettingsExportOptions { IncludePrinting = true });

        // On a machine without the old printer:
        Environment.SetEnvironmentVariable("RALLEZO_PRINTERS", Printer);
        package.Position = 0;
        // Rewound to its start and read while only Printer is listed, so the plan sees that the
        // old printer is not installed.
        var plan = await Container.GetRequiredService<ISettingsImportService>().BuildPlanAsync(package);

        // Printer warnings are keyed by paper and print type name and hold the message key and
        // printer name; ToDictionary throws if a pair is warned about twice.
        var warnings = plan.Data!.Warnings.Where(w => w.Category == SettingsImportIssueCategory.PrinterCompatibility)
            .ToDictionary(w => (w.MessageParameters[0], w.MessageParameters[1]), w => (w.MessageKey, w.MessageParameters[2]));
        Assert.Equal(("SettingsImportPrinterNotInstalled", gone), warnings[("A4", nameof(PrintType.DoubleSidedLongEdge))]);
        Assert.Equal(("SettingsImportPrinterPayloadInvalid", Printer), warnings[("A3", nameof(PrintType.Booklet))]);
        // The seeded A3 single-sided configuration has no archived print settings, so it is
        // reported as missing them.
        Assert.Equal("SettingsImportMacPrinterSettingsMissing", warnings[("A3", nameof(PrintType.SingleSided))].MessageKey);
        // The configuration written for an installed printer with a valid preset draws no warning.
        Assert.DoesNotContain(("A4", nameof(PrintType.SingleSided)), warnings.Keys);
    }

    /// <summary>
    /// Loads the files into the tools' Printing screen and chooses paper, print type and one copy
    /// for all, ready for PrintCommand.
    /// </summary>
    private async Task<PrintingViewModel> PrintingWithAsync(Guid paper, PrintType type, params string[] paths)
    {
        var printing = _nav.PrintingViewModel;
        await AddAsync(printing, paths);
        // Paper models load asynchronously, so the paper is chosen only once the list has filled.
        await ProgramUnderTest.WaitUntil(() => printing.PaperModels.Count > 0);
        printing.SelectedPaperModel = printing.PaperModels.Single(p => p.Id == paper);
        printing.SelectedPrintType = type;
        printing.AllCopies = 1;
        return printing;
    }

    /// <summary>The names of the jobs in the printer's spool folder.</summary>
    private string[] Jobs() => Directory.Exists(Spool) ? Directory.GetFiles(Spool).Select(Path.GetFileName).Order().ToArray()! : [];

    /// <summary>
    /// Asserts there was exactly one job and returns its name.
    /// </summary>
    private static string Single(string[] jobs) => Assert.Single(jobs);

    /// <summary>
    /// Which test page each part of each printed page shows (the tenths its black bar covers, 0 for blank), with the
    /// page cut into <paramref name="parts"/> from the left; each printed page must be A4 the given way up.
    /// </summary>
    private int[][] Bars(string job, int parts, bool portrait)
    {
        // The job names from Jobs are relative to the spool folder.
        job = Path.Join(Spool, job);
        // PdfSharp checks the sizes first: every page must be A4, 595 by 842 points, rounded to
        // whole points, swapped when landscape.
        using (var pdf = PdfReader.Open(job, PdfDocumentOpenMode.Import))
            foreach (var page in pdf.Pages)
            {
                Assert.Equal(portrait ? 595 : 842, page.Width.Point, 0);
                Assert.Equal(portrait ? 842 : 595, page.Height.Point, 0);
            }
        // PdfiumLight then renders each page at 36 dpi to measure its dark pixels.
        using var document = new PdfiumLight.PdfDocument(job);
        return Enumerable.Range(0, document.PageCount()).Select(index =>
        {
            using var page = document.GetPage(index);
            using var bitmap = page.RenderSkia(36, PdfiumLight.PdfRenderFlags.CorrectFromDpi);
            return Enumerable.Range(0, parts).Select(part =>
            {
                // Parts split the width by integer division; with a 298 px page and parts 2, the
                // columns are 0 to 148 and 149 to 297.
                int from = bitmap.Width * part / parts, to = bitmap.Width * (part + 1) / parts, dark = 0, all = 0;
                for (var x = from; x < to; x++)
                    for (var y = 0; y < bitmap.Height; y++, all++)
                        if (bitmap.GetPixel(x, y).Red < 128) dark++;
                // A bar over n tenths darkens about n/10 of the part; page 3 gives about 0.3, and
                // 10.0 × 0.3 rounds to 3, while a blank part gives 0.
                return (int)Math.Round(10.0 * dark / all);
            }).ToArray();
        }).ToArray();
    }

    /// <summary>Opens Settings on the printer settings, as the settings button does.</summary>
    private static async Task<(SettingsNavigationHostViewModel, PrinterSettingsViewModel)> OpenPrinterSettingsAsync()
    {
        // Waits for the paper groups too, since the tests select papers and configurations from
        // them.
        var (settings, printer) = await OpenSettingsAsync<PrinterSettingsViewModel>("PrinterSettings");
        await ProgramUnderTest.WaitUntil(() => printer.PaperConfigurationGroups.Count > 0);
        Assert.Single((await ProgramUnderTest.StartedAsync()).GetVisualDescendants().OfType<PrinterSettingsView>());
        return (settings, printer);
    }

    /// <summary>Opens Settings on a tab, as the settings button does, with the tab's view loaded.</summary>
    private static async Task<(SettingsNavigationHostViewModel, TTab)> OpenSettingsAsync<TTab>(string tab)
    {
        var window = await ProgramUnderTest.StartedAsync();
        var main = (MainWindowViewModel)window.DataContext!;
        // The settings command is run from the tools with the tab's key, as the button does.
        await (await ProgramUnderTest.ShowToolsAsync()).OpenSettingsCommand.Execute(tab);
        await ProgramUnderTest.WaitUntil(() => main.ContentViewModel is SettingsNavigationHostViewModel);
        var settings = (SettingsNavigationHostViewModel)main.ContentViewModel;
        // The selected tab must be of the type asked for, or the test fails here.
        var shown = Assert.IsType<TTab>(settings.SettingsNavigationViewModel.SelectedTabViewModel);
        window.UpdateLayout();
        // Loaded, the view answers its dialogs.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        return (settings, shown);
    }

    /// <summary>Clears the list as the screen's Clear button does, which also resets the screen's choices for all files.</summary>
    private static async Task ClearAsync(PrintingViewModel printing)
    {
        // Every file is ticked first, so that Clear removes the whole list.
        printing.SelectAllCommand.Execute(true);
        printing.ClearFilesCommand.Execute(null);
        // Clearing completes asynchronously, so the list is polled until empty.
        await ProgramUnderTest.WaitUntil(() => printing.FilesContext.Files.Count == 0);
    }

    /// <summary>The dark pixels of the bitmap inside the box.</summary>
    private static List<(int X, int Y)> Dark(SKBitmap bitmap, SKRectI box) =>
        [.. from x in Enumerable.Range(box.Left, box.Width) from y in Enumerable.Range(box.Top, box.Height)
            where bitmap.GetPixel(x, y).Red < 128 select (x, y)];

    /// <summary>
    /// The copy-label template names Arial, which this machine lacks: it is set to an installed font, as a user would
    /// in the page templates, until the test ends.
    /// </summary>
    private async Task UseInstalledFontForCopyLabelsAsync()
    {
        await using var db = await Db();
        // Only the desk-numbers text object, the copy-label template, is changed.
        await DeskNumbers(db).ExecuteUpdateAsync(o => o.SetProperty(x => x.Font, "DejaVu Sans"));
        // Marks the font for DisposeAsync to set back to Arial.
        _restoreFont = true;
    }

    /// <summary>
    /// Selects the desk-numbers text object by its fixed id from the default canvas settings.
    /// </summary>
    private static IQueryable<TextFormattingCanvasObject> DeskNumbers(ApplicationDbContext db) =>
        db.TextFormattingCanvasObjects.Where(o => o.Id == DefaultCanvasObjectSettings.DeskNumbersCanvasObjectId);

    /// <summary>
    /// Each call makes a new context from the program's factory; callers own it and dispose it with
    /// await using.
    /// </summary>
    private static async Task<ApplicationDbContext> Db() =>
        await Container.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();

    /// <summary>
    /// A print configuration as the Mac program saves it: the printer's print info, archived by the stand-in's print
    /// panel, on the paper's configuration for the print type (the program seeds one for each paper's use flags).
    /// </summary>
    private async Task ConfigureAsync(Guid paper, PrintType type, ImpositionMode imposition = ImpositionMode.DriverManaged, string printer = Printer)
    {
        // The print settings are opened for this printer and print type, as the settings screen
        // does.
        var model = new PrintTypeModel { SelectedPrinter = printer, PrintType = type };
        // Returns true when a preset was stored on the model; the lines below rely on
        // MacPrintPreset being set.
        Assert.True(await Container.GetRequiredService<IMacPrintInteropService>().OpenPrintSettingsAsync(model));
        await using var db = await Db();
        // There is at most one configuration per paper and print type; SingleOrDefault throws if
        // there are more.
        var configuration = await db.PrintConfigurations.SingleOrDefaultAsync(c => c.PaperId == paper && c.PrintType == type);
        // A missing configuration is created and its id recorded for deletion; an existing seeded
        // one is only updated and later reset.
        if (configuration is null)
        {
            configuration = new PrintConfiguration { Id = Guid.NewGuid(), PaperId = paper, PrintType = type };
            db.PrintConfigurations.Add(configuration);
            _added.Add(configuration.Id);
        }
        configuration.ImpositionMode = imposition;
        // The chosen printer is stored for multi-printer mode, and the preset's own printer name
        // for single-printer mode.
        configuration.MultiPrinterModePrinterName = model.SelectedPrinter;
        configuration.SinglePrinterModePrinterName = model.MacPrintPreset!.PrinterName;
        // The archived print info is the part the importing test later corrupts and then finds
        // flagged.
        configuration.MacArchivedPrintInfo = model.MacPrintPreset.ArchivedPrintInfo;
        await db.SaveChangesAsync();
    }

    /// <summary>Adds the files to the tools' list as dropping them does, ticked.</summary>
    private static async Task AddAsync(PrintingViewModel printing, params string[] paths)
    {
        var pages = Container.GetRequiredService<IPdfInitialisationService>();
        var files = Container.GetRequiredService<IFileService>();
        foreach (var path in paths)
        {
            var file = new PDFFileModel(path);
            // Pages are read off the UI thread before the file is ticked and listed.
            await Task.Run(() => pages.InitialisePages(file));
            file.IsSelected = true;
            printing.FilesContext.Files.Add(file);
            // Properties and print defaults are filled only after the file is in the list, so
            // defaults from names and metadata reach the listed file.
            await Task.Run(() => files.PopulatePropertiesAndSetPrintDefaultsAsync(file));
        }
    }

    /// <summary>An A4 PDF whose page n has a black bar across its top n tenths.</summary>
    private string MakePdf(string name, int pages, double width = 595, double height = 842, bool bars = true)
    {
        // Pages are A4 portrait by default; width and height can make them larger, as the
        // too-large test does.
        using var document = new PdfSharp.Pdf.PdfDocument();
        for (var n = 1; n <= pages; n++)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            using var gfx = XGraphics.FromPdfPage(page);
            // XGraphics draws from the top-left corner, so page n gets a bar n tenths deep; on A4,
            // page 3's bar is 842 × 3 / 10 = 252.6 points.
            if (bars) gfx.DrawRectangle(XBrushes.Black, 0, 0, width, height * n / 10);
        }
        // The file goes into the test's own folder, so DisposeAsync's folder and the jobs never
        // share names with another test.
        var path = Path.Join(_folder, name + ".pdf");
        document.Save(path);
        return path;
    }
}
