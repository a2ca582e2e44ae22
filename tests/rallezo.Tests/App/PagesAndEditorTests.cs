/*
 * Headless UI tests drive the pagination, editing and cropping tabs on small PDFs that PdfSharp
 * writes into a fresh temporary folder. Before each test, the program is started, the host's
 * content remembered and the tools shown. Once the window has loaded, a handler is registered that
 * answers every content dialog with its primary button and records its message. After each test,
 * all files are cleared, the canvas objects deleted, the history forgotten, and the tab and host
 * content restored. Tests add files through AddAsync, which wraps the add in one history step, and
 * run commands through RunAsync, which waits until a command may run and until its history is
 * idle. Results are checked mostly by reopening the saved PDF (page widths, crop boxes, /Rotate,
 * content streams, fold-outs) rather than by trusting the view models.
 */
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Drawing;
using rallezo.Behaviors;
using rallezo.Context.History;
using rallezo.Controls;
using rallezo.Domain.Entities;
using rallezo.Services.Canvas;
using rallezo.Services.Editor.Models;
using rallezo.Services.Editor.SavedObjects;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Services.Settings;
using rallezo.Services.TextAndNumbering;
using rallezo.ViewModels;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.ViewModels.Navigation;
using rallezo.ViewModels.Pages;
using rallezo.ViewModels.Pagination;
using rallezo.ViewModels.Pagination.PageSpreads;
using rallezo.Views;
using rallezo.Views.Pagination.PageSpreads;
using ReactiveUI;
using Xunit;
using Asks = rallezo.Interactions.Interactions;
using SelectionMode = rallezo.Domain.Entities.SelectionMode;
using PdfReader = PdfSharp.Pdf.IO.PdfReader;

namespace rallezo.Tests.App;

/// <summary>
/// The pagination, editing and cropping tabs at work on PDFs the tests make, added to the tools as dropping them adds
/// them, with the program's questions answered as a user answers them.
/// </summary>
public sealed class PagesAndEditorTests : IAsyncLifetime
{
    /// <summary>
    /// Read anew from the running program at each use; every service a test resolves comes from
    /// this container.
    /// </summary>
    private static IServiceProvider Container => ProgramUnderTest.Current.Container;

    /// <summary>
    /// xUnit makes one instance per test, so each test writes its PDFs and images into its own new
    /// folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("rallezo-pages-").FullName;
    /// <summary>
    /// Message of every content dialog shown during the test. Tests assert it is empty where
    /// nothing should be asked, or count it: deleting a page asks once.
    /// </summary>
    private readonly List<string> _told = [];
    private Window _window = null!;
    private MainNavigationViewModel _tools = null!;
    private MainNavigationHostViewModel _host = null!;
    /// <summary>
    /// What the host showed before the tools, put back in DisposeAsync.
    /// </summary>
    private INavigationViewModelBase? _shownBefore;
    /// <summary>
    /// Disposing this registration removes the answering handler at the end of the test.
    /// </summary>
    private IDisposable _answers = null!;

    public async ValueTask InitializeAsync()
    {
        _window = await ProgramUnderTest.StartedAsync();
        _host = (MainNavigationHostViewModel)((MainWindowViewModel)_window.DataContext!).ContentViewModel!;
        _shownBefore = _host.ContentViewModel;
        _tools = await ProgramUnderTest.ShowToolsAsync();
        // The window registers its dialogs once it is loaded; answers registered after it come first.
        await ProgramUnderTest.WaitUntil(() => _window.IsLoaded);
        // Every content dialog is answered with its primary button, so no test blocks on a
        // question the program asks.
        _answers = Asks.ShowContentDialog.RegisterHandler(context =>
        {
            _told.Add(context.Input.Content);
            context.SetOutput(FAContentDialogResult.Primary);
        });
    }

    public async ValueTask DisposeAsync()
    {
        // The clear command only runs when there are files, and every file is selected first. The
        // wait for an empty list covers the command finishing later.
        var files = _tools.PaginationViewModel;
        foreach (var file in files.FilesContext.Files) file.IsSelected = true;
        if (files.FilesContext.Files.Count > 0) files.ClearFilesCommand.Execute(null);
        await ProgramUnderTest.WaitUntil(() => files.FilesContext.Files.Count == 0);
        // Objects for every file outlive the files: the editor is left as empty as it was found.
        var editor = _tools.EditingViewModel.EditorViewModel;
        // History is idle before the objects are deleted, and the delete gets a copy, since
        // deleting changes CanvasObjects.
        await files.History.WaitTillIdleAsync();
        editor.DeleteCanvasObjects([.. editor.CanvasContext.CanvasObjects]);
        // With the history forgotten, the next test's undo and redo start without this test's
        // steps.
        await _tools.ForgetHistoryAsync();
        _answers.Dispose();
        // The file naming tab and the host's earlier content are restored, leaving the window as
        // the test found it.
        _tools.SelectedTabViewModel = _tools.FileNamingViewModel;
        _host.ContentViewModel = _shownBefore;
        _window.UpdateLayout();
    }

    [AvaloniaFact]
    public async Task Pages_are_inserted_from_an_image_another_pdf_and_the_page_templates()
    {
        var pagination = await ShowAsync(_tools.PaginationViewModel);
        var file = await AddAsync(pagination, MakePdf("Score.pdf", 400, 410, 420));
        // Waits for all three pages and their thumbnails, so the insert commands work on a fully
        // loaded file.
        await ProgramUnderTest.WaitUntil(() => pagination.PagesViewModel!.Pages.Count == 3 && pagination.PagesViewModel.Pages.All(p => p.Thumbnail != null));

        // A blank 200 by 100 PNG, written for the image insertion.
        var image = Path.Join(_folder, "logo.png");
        using (var bitmap = new SkiaSharp.SKBitmap(200, 100))
        using (var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90))
            File.WriteAllBytes(image, data.ToArray());
        var other = MakePdf("Other.pdf", 500, 510);
        using var picked = Asks.ShowFilePicker.RegisterHandler(async context =>
            context.SetOutput([(await _window.StorageProvider.TryGetFileFromPathAsync(new Uri(context.Input.Title == Text("ChooseImage") ? image : other)))!]));
        // The page size dialog is answered with the size it proposes.
        using var sized = Asks.ShowChooseImagePageSizeDialog.RegisterHandler(context => context.SetOutput(context.Input.Content.PageSize));

        await RunAsync(pagination, pagination.InsertPageFromImageCommand, 0);
        // Widths 400, 410, 420 become 400, 400, 410, 420: the image page is as wide as the page at
        // index 0.
        Assert.Equal([400, 400, 410, 420], Widths(file));

        // The pages of the other PDF are chosen in the program's own dialog.
        var inserting = RunAsync(pagination, pagination.InsertPagesFromPdfCommand, 3);
        var chooser = await DialogAsync<ChoosePdfPagesViewModel>();
        // The second page of the other PDF, 510 wide, is picked; inserted at index 3, the last
        // page, it ends up last.
        chooser.ViewModel.Pages[1].PageModel.IsSelected = true;
        // The primary button becomes enabled only once the selection is seen, so the dialog is not
        // closed before then.
        await ProgramUnderTest.WaitUntil(() => chooser.Dialog.IsPrimaryButtonEnabled);
        chooser.Dialog.Hide(FAContentDialogResult.Primary);
        await inserting;
        Assert.Equal([400, 400, 410, 420, 510], Widths(file));

        // The templates name Arial, which this machine lacks: they are set to an installed font as the settings would.
        var editorService = Container.GetRequiredService<IEditorService>();
        var templates = new[] { DefaultCanvasTemplateSettings.BlankPageForTurnCanvasTemplateId, DefaultCanvasTemplateSettings.FrontCoverCanvasTemplateId };
        // The templates are saved as a whole set (a template left out of it is deleted), and put back as they were.
        var kept = (await editorService.GetCanvasTemplatesAsync()).ToList();
        try
        {
            var changed = (await editorService.GetCanvasTemplatesAsync()).ToList();
            foreach (var template in changed.Where(template => templates.Contains(template.Id)))
                foreach (var text in template.CanvasObjects.OfType<TextFormattingCanvasObjectModel>())
                    text.Font = "DejaVu Sans";
            await editorService.SaveCanvasTemplatesAsync(changed);

            await RunAsync(pagination, pagination.InsertBlankPageForTurnCommand, 1);
            // The blank page for turn at index 1 adds one more 400-wide page after the first two.
            Assert.Equal([400, 400, 400, 410, 420, 510], Widths(file));

            // The front cover asks for the work details it shows and the file has none.
            var covering = RunAsync(pagination, pagination.InsertFrontCoverCommand, null);
            var details = await DialogAsync<MissingWorkDetailsViewModel>();
            // The file has no work details, so the dialog reports title and composer last name as
            // missing. Once all four fields are filled, its primary button can be used.
            Assert.True(details.ViewModel.TitleMissing && details.ViewModel.ComposerLastNameMissing);
            details.ViewModel.Title = "Symphony No. 1";
            details.ViewModel.ComposerFirstName = "Johannes";
            details.ViewModel.ComposerLastName = "Brahms";
            details.ViewModel.Edition = "Urtext";
            await ProgramUnderTest.WaitUntil(() => details.Dialog.IsPrimaryButtonEnabled);
            details.Dialog.Hide(FAContentDialogResult.Primary);
            await covering;
        }
        finally
        {
            await editorService.SaveCanvasTemplatesAsync(kept);
        }

        // No dialog asked anything. Seven pages result: three made, plus one image page, one page
        // from the other PDF, one blank page and one cover.
        Assert.Empty(_told);
        Assert.Equal(7, file.NumPages);
        Assert.Equal("Brahms", file.WorkDetails?.ComposerLastName);
        // Both template pages were drawn into the file, their objects kept with it.
        var saved = SavedCanvasObjects.Read(file)!.Objects;
        Assert.Contains(saved, o => o is TextCanvasObjectModel { Text: var text } && text.Contains("blank"));
        Assert.Contains(saved, o => o is WorkDetailsCanvasObjectModel);
    }

    [AvaloniaFact]
    public async Task Pages_are_duplicated_deleted_moved_gone_to_and_given_fold_outs_shown_in_spreads()
    {
        var pagination = await ShowAsync(_tools.PaginationViewModel);
        var file = await AddAsync(pagination, MakePdf("Score.pdf", 400, 410, 420, 430));
        await ProgramUnderTest.WaitUntil(() => pagination.PagesViewModel!.Pages.Count == 4 && pagination.PagesViewModel.Pages.All(p => p.Thumbnail != null));

        // Duplicating index 1 turns 400, 410, 420, 430 into 400, 410, 410, 420, 430.
        await RunAsync(pagination, pagination.DuplicatePageCommand, 1);
        Assert.Equal([400, 410, 410, 420, 430], Widths(file));
        await RunAsync(pagination, pagination.DeletePageCommand, 0);
        Assert.Equal([410, 410, 420, 430], Widths(file));
        // Deleting the page asked one question, which the handler answered with yes.
        Assert.Single(_told);
        await RunAsync(pagination, pagination.MovePageLaterCommand, 2);
        // Moving index 2 later swaps the 420 and 430 pages.
        Assert.Equal([410, 410, 430, 420], Widths(file));

        // Selected pages move together, by command and as a drag drops them.
        pagination.PagesViewModel!.Pages[3].PageModel.IsSelected = true;
        await RunAsync(pagination, pagination.MovePagesBackwardCommand, null);
        Assert.Equal([410, 410, 420, 430], Widths(file));
        await pagination.MovePagesToAsync([2, 3], 0);
        // Pages at indexes 2 and 3 (420 and 430) move together to the front in their order.
        Assert.Equal([420, 430, 410, 410], Widths(file));

        await RunAsync(pagination, pagination.GoToPageCommand, 2);
        Assert.Equal(2, pagination.FilesContext.PageIndex);

        // A fold-out is kept in the PDF's metadata and the booklet shows it in its spread.
        await RunAsync(pagination, pagination.AddLeftFoldoutCommand, 1);
        Assert.Equal(FoldOutPageType.Left, file.PageModels[1].FoldOutPageType);
        // The fold-out is checked both on the loaded page model and in a fresh read of the file.
        Assert.Equal(FoldOutPageType.Left, FoldOutsReadAgain(file)[1]);
        pagination.CurrentDisplayMode = PaginationDisplayMode.Booklet;
        // Layout is rerun on each poll until the booklet view has built a spread with a left
        // fold-out.
        await ProgramUnderTest.WaitUntil(() =>
        {
            _window.UpdateLayout();
            return _window.GetVisualDescendants().OfType<TwoPageSpreadWithLeftFoldOutView>().Any();
        });
        Assert.IsType<BookletPagesViewModel>(pagination.PagesViewModel);

        await RunAsync(pagination, pagination.RemovePageFoldoutCommand, 1);
        // Removing the fold-out from index 1 leaves every page with none, in memory and on disk.
        Assert.All(file.PageModels, page => Assert.Equal(FoldOutPageType.None, page.FoldOutPageType));
        Assert.All(FoldOutsReadAgain(file), type => Assert.Equal(FoldOutPageType.None, type));
        pagination.CurrentDisplayMode = PaginationDisplayMode.Single;
    }

    [AvaloniaFact]
    public async Task A_duplicated_page_gets_its_own_copy_of_an_object_on_a_page_range_and_no_page_shows_it_twice()
    {
        var editing = await ShowAsync(_tools.EditingViewModel);
        var editor = editing.EditorViewModel;
        await AddAsync(editing, MakePdf("Score.pdf", 400, 410, 420));
        // The editor places objects only once the page's background is shown.
        await ProgramUnderTest.WaitUntil(() => editor.BackgroundImage != null);
        // Execute(false) starts placing a rectangle; PlaceAsync then lays it between the two given
        // corners.
        editor.AddRectangleCommand.Execute(false);
        await ProgramUnderTest.WaitUntil(() => editor.IsPlacing);
        var rectangle = (RectangleCanvasObject)(await editor.PlaceAsync(new(100, 100), new(200, 150), false))!;
        // Drawn in this file only, on pages 2 and 3.
        (rectangle.FileScope, rectangle.PagesToAddTo, rectangle.SpecifiedPageRange) = (FileScope.SingleFile, PagesToAddTo.CurrentPage, "2-3");

        var pagination = await ShowAsync(_tools.PaginationViewModel);
        await RunAsync(pagination, pagination.DuplicatePageCommand, 1);
        // OfType is lazy, so each poll of the wait counts the rectangles anew.
        var rectangles = editor.CanvasContext.CanvasObjects.OfType<RectangleCanvasObject>();
        await ProgramUnderTest.WaitUntil(() => rectangles.Count() == 2);
        // The original keeps pages 2 and 4 after the shift; the copy is drawn on the new page 3 only.
        Assert.Equal(["2,4", "3"], rectangles.Select(shown => shown.SpecifiedPageRange));
    }

    [AvaloniaFact]
    public async Task Canvas_objects_are_placed_edited_copied_and_saved_into_the_pdf_where_they_come_back_editable()
    {
        var editing = await ShowAsync(_tools.EditingViewModel);
        var editor = editing.EditorViewModel;
        var file = await AddAsync(editing, MakePdf("Score.pdf", 595, 595));
        await ProgramUnderTest.WaitUntil(() => editor.BackgroundImage != null);
        // A zoom control in the tree shows the editing view has been laid out.
        Assert.NotEmpty(_window.GetVisualDescendants().OfType<rallezo.Controls.ZoomControl>());

        // Starts a tool and places it across the two corners. Freeform tools are finished instead
        // with the box's four corners as their traced points.
        async Task<ICanvasObject?> PlaceAsync(ICommand tool, double x1, double y1, double x2, double y2)
        {
            tool.Execute(false);
            await ProgramUnderTest.WaitUntil(() => editor.IsPlacing || editor.IsDrawingFreeform);
            if (editor.IsDrawingFreeform)
                return await editor.FinishDrawingAsync([new(x1, y1), new(x2, y1), new(x2, y2), new(x1, y2)]);
            var placed = await editor.PlaceAsync(new(x1, y1), new(x2, y2), false);
            // A cut or an excerpt is placed end by end.
            return editor.IsPlacing ? await editor.PlaceAsync(new(x2, y2), new(x2, y2), false) : placed;
        }

        var text = Assert.IsType<TextCanvasObject>(await PlaceAsync(editor.AddTextCommand, 100, 100, 300, 140));
        var rectangle = Assert.IsType<RectangleCanvasObject>(await PlaceAsync(editor.AddRectangleCommand, 100, 200, 200, 260));
        Assert.IsType<OvalCanvasObject>(await PlaceAsync(editor.AddOvalCommand, 250, 200, 350, 260));
        // The circle tool yields an oval marked as a circle.
        Assert.True(Assert.IsType<OvalCanvasObject>(await PlaceAsync(editor.AddCircleCommand, 400, 200, 450, 260)).IsCircle);
        Assert.IsType<LineCanvasObject>(await PlaceAsync(editor.AddLineCommand, 100, 300, 300, 300));
        Assert.IsType<LineCanvasObject>(await PlaceAsync(editor.AddArrowCommand, 100, 350, 300, 380));
        Assert.IsType<CutCanvasObject>(await PlaceAsync(editor.AddCutCommand, 100, 400, 100, 500));
        Assert.IsType<ExcerptCanvasObject>(await PlaceAsync(editor.AddExcerptCommand, 200, 400, 200, 500));
        Assert.IsType<FreeformCanvasObject>(await PlaceAsync(editor.AddFreeformCommand, 300, 500, 400, 560));
        Assert.IsType<FreeformLineCanvasObject>(await PlaceAsync(editor.AddFreeformLineCommand, 300, 600, 400, 650));
        Assert.IsType<FreeformLineCanvasObject>(await PlaceAsync(editor.AddFreeformArrowCommand, 300, 680, 400, 720));
        var image = Path.Join(_folder, "logo.png");
        using (var bitmap = new SkiaSharp.SKBitmap(200, 100))
        using (var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 90))
            File.WriteAllBytes(image, data.ToArray());
        // The picker handler is scoped to the image command and removed as soon as it ends.
        using (Asks.ShowFilePicker.RegisterHandler(async context =>
                   context.SetOutput([(await _window.StorageProvider.TryGetFileFromPathAsync(new Uri(image)))!])))
            await ((ReactiveCommand<bool, ReactiveUI.Primitives.RxVoid>)editor.AddImageCommand).Execute(false);
        await ((ReactiveCommand<bool, ReactiveUI.Primitives.RxVoid>)editor.AddPageNumbersCommand).Execute(false);
        await ((ReactiveCommand<bool, ReactiveUI.Primitives.RxVoid>)editor.AddPartNumbersCommand).Execute(false);
        await ((ReactiveCommand<bool, ReactiveUI.Primitives.RxVoid>)editor.AddWorkDetailsCommand).Execute(false);
        // Fifteen objects: eleven placed by hand, plus the image, page numbers, part numbers and
        // work details.
        Assert.Equal(15, editor.CanvasContext.CanvasObjects.Count);
        // Each object is drawn on the page once the editor has shown it there.
        var canvas = _window.GetVisualDescendants().OfType<ItemsControl>().Single(items => items.Name == "CanvasItemsControl");
        await ProgramUnderTest.WaitUntil(() =>
        {
            _window.UpdateLayout();
            // Waits until all 15 containers are realized, visible and of nonzero size, so clicks
            // below can hit them.
            return canvas.GetRealizedContainers().Count(shown => shown.IsEffectivelyVisible && shown.Bounds.Width + shown.Bounds.Height > 0) == 15;
        });

        // Selected by a click on the page, moved, nudged, duplicated, deleted; its properties edited.
        Avalonia.Point OnPage(double x, double y) => Avalonia.VisualExtensions.TranslatePoint(canvas, new(x, y), _window)!.Value;
        // The point (150, 230) lies inside the rectangle placed from (100, 200) to (200, 260).
        _window.MouseDown(OnPage(150, 230), MouseButton.Left);
        _window.MouseUp(OnPage(150, 230), MouseButton.Left);
        Assert.Same(rectangle, editor.CanvasContext.SelectedCanvasObject);
        editor.BeginCanvasObjectTransform();
        rectangle.X += 20;
        rectangle.Width += 10;
        editor.EndCanvasObjectTransform();
        Assert.True(editor.NudgeSelectedObject(0, 5));
        // X is 100 + 20 = 120, Y is 200 + 5 = 205 after the nudge, and Width is 100 + 10 = 110.
        Assert.Equal((120, 205, 110), (rectangle.X, rectangle.Y, rectangle.Width));
        Assert.True(await editor.DuplicateSelectedObjectAsync());
        Assert.Equal(2, editor.CanvasContext.CanvasObjects.OfType<RectangleCanvasObject>().Count());
        editor.DeleteSelectedCanvasObject();
        text.Text = "Solo";
        // Bold and italic are kept only in a font that has such faces; DejaVu Sans slants by its oblique faces.
        text.Font = text.Fonts.Single(font => font.Name == "DejaVu Sans");
        text.IsBold = true;
        text.IsItalic = true;

        // Objects and regions go through the clipboard as the editing screen's buttons send them.
        var view = _window.GetVisualDescendants().OfType<EditingView>().Single();
        editor.SelectCanvasObject(rectangle);
        // The button handlers are called directly, as the screen's buttons would call them.
        view.CopyButton_Click(null, new RoutedEventArgs());
        view.PasteButton_Click(null, new RoutedEventArgs());
        // Pasting the copied rectangle brings the count back to two after the duplicate was
        // deleted.
        await ProgramUnderTest.WaitUntil(() => editor.CanvasContext.CanvasObjects.OfType<RectangleCanvasObject>().Count() == 2);
        // A region dragged out over the page is copied and comes back as an image; one is cut, one blanked.
        editor.IsRectangleRegionSelectMode = true;
        _window.UpdateLayout();
        _window.MouseDown(OnPage(50, 50), MouseButton.Left);
        _window.MouseMove(OnPage(150, 100), RawInputModifiers.LeftMouseButton);
        _window.MouseMove(OnPage(300, 150), RawInputModifiers.LeftMouseButton);
        _window.MouseUp(OnPage(300, 150), MouseButton.Left);
        // Dragging from (50, 50) to (300, 150) selects a region 250 wide and 100 high.
        Assert.Equal((50, 50, 250, 100), (Math.Round(editor.SelectedRegionLeft), Math.Round(editor.SelectedRegionTop), Math.Round(editor.SelectedRegionWidth), Math.Round(editor.SelectedRegionHeight)));
        _window.UpdateLayout();
        // The adorner's panel shows the selected region on screen.
        Assert.True(_window.GetVisualDescendants().OfType<Canvas>().Single(shown => shown.Name == "SelectionAdornerCanvas")
            .GetVisualDescendants().OfType<RelativePanel>().Single().IsEffectivelyVisible);
        view.CopyButton_Click(null, new RoutedEventArgs());
        // Object selection is set back before pasting, and the region comes back as a second image
        // beside the logo.
        editor.SelectionMode = SelectionMode.ObjectSelect;
        view.PasteButton_Click(null, new RoutedEventArgs());
        await ProgramUnderTest.WaitUntil(() => editor.CanvasContext.CanvasObjects.OfType<ImageCanvasObject>().Count() == 2);
        editor.IsRectangleRegionSelectMode = true;
        (editor.SelectedRegionLeft, editor.SelectedRegionTop, editor.SelectedRegionWidth, editor.SelectedRegionHeight) = (50, 400, 100, 100);
        // Cutting a region leaves a third rectangle over it, and its paste gives a third image;
        // deleting a region adds a fourth rectangle.
        view.CutButton_Click(null, new RoutedEventArgs());
        await ProgramUnderTest.WaitUntil(() => editor.CanvasContext.CanvasObjects.OfType<RectangleCanvasObject>().Count() == 3);
        editor.SelectionMode = SelectionMode.ObjectSelect;
        view.PasteButton_Click(null, new RoutedEventArgs());
        await ProgramUnderTest.WaitUntil(() => editor.CanvasContext.CanvasObjects.OfType<ImageCanvasObject>().Count() == 3);
        editor.IsRectangleRegionSelectMode = true;
        (editor.SelectedRegionLeft, editor.SelectedRegionTop, editor.SelectedRegionWidth, editor.SelectedRegionHeight) = (400, 400, 100, 100);
        view.DeleteButton_Click(null, new RoutedEventArgs());
        await ProgramUnderTest.WaitUntil(() => editor.CanvasContext.CanvasObjects.OfType<RectangleCanvasObject>().Count() == 4);
        editor.SelectionMode = SelectionMode.ObjectSelect;
        // The count after every edit is the number the saved file must hold.
        var placed = editor.CanvasContext.CanvasObjects.Count;

        // History is left idle after saving, so the file is read only once it has been fully
        // written.
        await editing.SaveCommand.Execute(editing.Progress);
        await editing.History.WaitTillIdleAsync();
        Assert.Empty(_told);
        Assert.Equal(placed, SavedCanvasObjects.Read(file)!.Objects.Count);

        // The saved objects come back as objects to edit when the file is added again.
        editing.DeleteFileCommand.Execute(file);
        await ProgramUnderTest.WaitUntil(() => editor.CanvasContext.CanvasObjects.Count == 0);
        await AddAsync(editing, file.FullFileName);
        await ProgramUnderTest.WaitUntil(() => editor.CanvasContext.CanvasObjects.Count == placed);
        Assert.Contains(editor.CanvasContext.CanvasObjects.OfType<TextCanvasObject>(), again => again is { Text: "Solo", IsBold: true, IsItalic: true });

        // The pages' thumbnails, drawn again after a page step, show the objects over the pages.
        var pagination = await ShowAsync(_tools.PaginationViewModel);
        // Duplicating a page draws the thumbnails again; one of them must overlay the edited text.
        await RunAsync(pagination, pagination.DuplicatePageCommand, 1);
        await ProgramUnderTest.WaitUntil(() => pagination.PagesViewModel?.Pages.Count == 3
            && pagination.PagesViewModel.Pages.Any(page => page.OverlayCanvasObjects.Any(shown => shown is TextCanvasObject { Text: "Solo" })));
    }

    [AvaloniaFact]
    public async Task Pages_are_cropped_uncropped_rotated_counter_rotated_and_deskewed()
    {
        var cropping = await ShowAsync(_tools.TabViewModels.OfType<CroppingViewModel>().Single());
        var path = MakePdf("Score.pdf", 595, 595, 595);
        // The third page is scanned askew.
        using (var document = PdfReader.Open(path))
        {
            // Replace drops the third page's content and draws 20 bars turned 4 degrees about
            // (300, 420).
            using (var graphics = XGraphics.FromPdfPage(document.Pages[2], XGraphicsPdfPageOptions.Replace))
            {
                graphics.RotateAtTransform(4, new XPoint(300, 420));
                for (var bar = 0; bar < 20; bar++) graphics.DrawRectangle(XBrushes.Black, 80, 100 + 30 * bar, 440, 8);
            }
            document.Save(path);
        }
        var file = await AddAsync(cropping, path);
        await ProgramUnderTest.WaitUntil(() => cropping.CurrentPage?.Image != null);

        (cropping.X, cropping.Y, cropping.Width, cropping.Height) = (50, 60, cropping.ImageWidth / 2, cropping.ImageHeight / 2);
        await RunAsync(cropping, cropping.CropCommand);
        // All pages are cropped. The crop box counts Y up from the bottom of the 842-high page:
        // 842 - 60 = 782 and 782 - 421 = 361. X runs from 50 to 50 + 297.5 = 347.5.
        Assert.All(Pages(path), page => Assert.Equal((50, 361, 347.5, 782), (page.CropBox.X1, page.CropBox.Y1, page.CropBox.X2, page.CropBox.Y2)));
        Assert.Equal(297.5, file.PageModels[0].Width, 1);
        await RunAsync(cropping, cropping.UnCropCommand);
        Assert.All(Pages(path), page => Assert.Equal(842, page.CropBox.Y2));

        await RunAsync(cropping, cropping.RotateClockwiseCommand);
        // Rotating clockwise writes /Rotate 90 on every page.
        Assert.All(Pages(path), page => Assert.Equal(90, page.Elements.GetInteger("/Rotate")));
        await RunAsync(cropping, cropping.RotateAntiClockwiseCommand);
        // Rotating back returns to 0. Counter-rotating then turns neighbouring pages opposite
        // ways: 90, 270, 90.
        await RunAsync(cropping, cropping.CounterRotateClockwiseCommand);
        Assert.Equal([90, 270, 90], Pages(path).Select(page => page.Elements.GetInteger("/Rotate")));

        // Deskew then acts on page index 2 alone, the askew one, compared by content before and
        // after.
        cropping.PagesType = rallezo.Domain.Entities.Pages.CurrentPage;
        cropping.FilesContext.PageIndex = 2;
        var (before, otherPage) = (Content(path, 2), Content(path, 1));
        await RunAsync(cropping, cropping.DeskewCommand);
        Assert.NotEqual(before, Content(path, 2));
        Assert.Equal(otherPage, Content(path, 1));
        Assert.Empty(_told);
        // All pages are set back as the pages cropping acts on.
        cropping.PagesType = rallezo.Domain.Entities.Pages.AllPages;
    }

    [AvaloniaFact]
    public async Task Page_canvas_and_crop_steps_are_undone_and_redone_from_the_title_bar_and_the_keys()
    {
        var pagination = await ShowAsync(_tools.PaginationViewModel);
        var file = await AddAsync(pagination, MakePdf("Score.pdf", 400, 410, 420));
        var undoRedo = _tools.UndoRedo;
        // Three steps: duplicate index 0, add a left fold-out at 1, and remove it.
        await RunAsync(pagination, pagination.DuplicatePageCommand, 0);
        await RunAsync(pagination, pagination.AddLeftFoldoutCommand, 1);
        await RunAsync(pagination, pagination.RemovePageFoldoutCommand, 1);

        // A fold-out written into the file comes back with its page, and the step after it can still be redone.
        await undoRedo.UndoCommand.Execute();
        Assert.Equal(FoldOutPageType.Left, file.PageModels[1].FoldOutPageType);
        await undoRedo.UndoCommand.Execute();
        await undoRedo.UndoCommand.Execute();
        Assert.Equal([400, 410, 420], Widths(file));
        Assert.True(await undoRedo.RedoCommand.CanExecute.FirstAsync());
        await undoRedo.RedoCommand.Execute();
        Assert.Equal([400, 400, 410, 420], Widths(file));

        var cropping = await ShowAsync(_tools.TabViewModels.OfType<CroppingViewModel>().Single());
        await ProgramUnderTest.WaitUntil(() => cropping.CurrentPage?.Image != null);
        await RunAsync(cropping, cropping.RotateClockwiseCommand);
        await undoRedo.UndoCommand.Execute();
        // Undoing the rotation leaves every page at /Rotate 0.
        Assert.All(Pages(file.FullFileName), page => Assert.Equal(0, page.Elements.GetInteger("/Rotate")));

        // An edited property comes back to what it was before the edit, by the editing screen's keys.
        var editing = await ShowAsync(_tools.EditingViewModel);
        var editor = editing.EditorViewModel;
        await ProgramUnderTest.WaitUntil(() => editor.BackgroundImage != null);
        editor.AddRectangleCommand.Execute(false);
        await ProgramUnderTest.WaitUntil(() => editor.IsPlacing);
        var rectangle = (RectangleCanvasObject)(await editor.PlaceAsync(new(100, 100), new(200, 150), false))!;
        // Waiting twice the burst timeout before and after the edit keeps it a step of its own.
        // The first Ctrl+Z then takes back only the stroke width, and the second takes back the
        // placement.
        await Task.Delay(HistoryContext.PropertyEditBurstTimeout * 2);
        rectangle.StrokeWidth = 7;
        await Task.Delay(HistoryContext.PropertyEditBurstTimeout * 2);
        var view = _window.GetVisualDescendants().OfType<EditingView>().Single();
        // The view gets focus, so the key presses reach its key handling.
        view.Focus();
        _window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        // Undone objects come back as new objects with the same id.
        ICanvasObject? Placed() => editor.CanvasContext.CanvasObjects.SingleOrDefault(shown => shown.Id == rectangle.Id);
        await ProgramUnderTest.WaitUntil(() => Placed() is RectangleCanvasObject { StrokeWidth: not 7 });
        _window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        await ProgramUnderTest.WaitUntil(() => Placed() is null);
        // Ctrl+Shift+Z redoes the placement.
        _window.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control | RawInputModifiers.Shift);
        await ProgramUnderTest.WaitUntil(() => Placed() is RectangleCanvasObject);
    }

    [AvaloniaFact]
    public void A_frame_resized_at_an_edge_is_not_resized_by_a_drag_from_its_inside()
    {
        var frame = new Border { Width = 300, Height = 200, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left };
        var parent = new Panel { Width = 300, Height = 200, Background = Brushes.Transparent, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Children = { frame } };
        var window = new Window { Width = 400, Height = 300, Content = parent };
        window.Show();
        // The behavior is added to the 300-wide frame after the window is shown.
        Interaction.GetBehaviors(frame).Add(new DragPositionBehavior());
        try
        {
            void Drag(double fromX, double toX)
            {
                window.MouseDown(new(fromX, 100), MouseButton.Left);
                window.MouseMove(new(toX, 100), RawInputModifiers.LeftMouseButton);
                window.MouseUp(new(toX, 100), MouseButton.Left);
                window.UpdateLayout();
            }
            // A drag from x 299, at the right edge, to 249 narrows the frame by 50 to 250.
            Drag(299, 249);
            Assert.Equal(250, frame.Width);
            // A drag that starts inside the frame leaves its width at 250.
            Drag(100, 50);
            Assert.Equal(250, frame.Width);
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public void A_selected_border_takes_the_selected_pseudoclass()
    {
        var border = new CanvasRectangleSelectionBorder { IsSelected = true };
        // The pseudoclass follows IsSelected both ways.
        Assert.Contains(CanvasRectangleSelectionBorder.SelectedPseudoClass, border.Classes);
        border.IsSelected = false;
        Assert.DoesNotContain(CanvasRectangleSelectionBorder.SelectedPseudoClass, border.Classes);
    }

    [AvaloniaFact]
    public void A_content_control_put_back_with_the_same_data_context_still_rebuilds()
    {
        var mode = new Watched();
        var content = new ReactiveContentControl { DataContext = mode, Content = "page" };
        var window = new Window { Content = content };
        window.Show();
        // The control is taken out of the window and put back with its data context unchanged.
        window.Content = null;
        window.Content = content;
        var rebuilt = 0;
        // Counting starts only once the control is back, so only Content changes after that are
        // counted.
        content.PropertyChanged += (_, e) => rebuilt += e.Property == ContentControl.ContentProperty ? 1 : 0;
        mode.DisplayMode = 1;
        // Runs the queued dispatcher work, so the rebuild happens before the count is checked.
        Dispatcher.UIThread.RunJobs();
        window.Close();
        // The one DisplayMode change must cause two Content property changes.
        Assert.Equal(2, rebuilt);
    }

    /// <summary>
    /// Data context whose DisplayMode raises a change notification only when the value differs.
    /// </summary>
    private sealed class Watched : ReactiveObject
    {
        private int _displayMode;
        public int DisplayMode { get => _displayMode; set => this.RaiseAndSetIfChanged(ref _displayMode, value); }
    }

    [AvaloniaFact]
    public async Task A_page_drawn_again_releases_the_bitmap_it_drew_before()
    {
        var file = new PDFFileModel(MakePdf("Score.pdf", 400));
        Container.GetRequiredService<IPdfInitialisationService>().InitialisePages(file);
        // ActivatorUtilities fills the constructor's services from the container and takes the
        // file and page from the arguments.
        using var page = ActivatorUtilities.CreateInstance<PageViewModel>(Container, file, new PageModelWithIndex(file.PageModels[0], 0));
        page.StartImageRender(1);
        await ProgramUnderTest.WaitUntil(() => page.Image != null);
        var first = page.Image!;
        page.StartImageRender(2);
        // The second render must give a new bitmap, different from the first.
        await ProgramUnderTest.WaitUntil(() => page.Image != null && page.Image != first);
        // The deferred release has run by now; a released bitmap has no pixels left to measure.
        Dispatcher.UIThread.RunJobs();
        Assert.ThrowsAny<Exception>(() => first.PixelSize);
    }

    /// <summary>
    /// Selects the tab, runs layout, and yields once so work queued by the change gets a turn
    /// before the caller goes on.
    /// </summary>
    private async Task<T> ShowAsync<T>(T tab) where T : TabViewModelBase
    {
        _tools.SelectedTabViewModel = tab;
        _window.UpdateLayout();
        await Task.Yield();
        return tab;
    }

    /// <summary>Adds the file to the tools' list as dropping it does: one step of history, read, listed, ticked and shown.</summary>
    private static async Task<FileModel> AddAsync(ContainsFilesTabViewModelBase tab, string path)
    {
        // Adding waits for history to be idle, so the add runs as a step of its own.
        await tab.History.WaitTillIdleAsync();
        var step = tab.History.BeginStep(HistoryDescription.AddFiles);
        var file = new PDFFileModel(path);
        try
        {
            // Pages are read on a thread-pool thread, off the UI thread.
            await Task.Run(() => Container.GetRequiredService<IPdfInitialisationService>().InitialisePages(file));
            file.IsSelected = true;
            tab.FilesContext.Files.Add(file);
            tab.FilesContext.SelectedFile = file;
            await Task.Run(() => Container.GetRequiredService<IFileService>().PopulatePropertiesAndSetPrintDefaultsAsync(file));
        }
        finally
        {
            // BeginStep may give null, in which case there is no step to end. Otherwise the step
            // ends even when reading fails.
            if (step != null) await step.DisposeAsync();
        }
        return file;
    }

    /// <summary>Runs a page command once the tab lets it, to the end of its history step.</summary>
    private static async Task RunAsync(PaginationViewModel pagination, ICommand command, object? parameter)
    {
        // The tab's commands must be enabled and this command able to run with this parameter.
        await ProgramUnderTest.WaitUntil(() => Now(pagination.CommandsEnabledObservable) && command.CanExecute(parameter));
        // A command that waits on a dialog is seen running only once it has started, so its end is watched from the start.
        var (started, ended) = (false, false);
        // started turns true at the first true; ended turns true when false follows it. Sequence
        // false, true, false gives ended false, false, true, so a value of false before the run
        // cannot end the wait.
        using (((IReactiveCommand)command).IsExecuting.Subscribe(executing => (started, ended) = (started || executing, started && !executing)))
        {
            command.Execute(parameter);
            await ProgramUnderTest.WaitUntil(() => ended);
        }
        // The command's history step must be finished before the file is checked.
        await pagination.History.WaitTillIdleAsync();
    }

    private static async Task RunAsync(CroppingViewModel cropping, ReactiveCommand<IProgress<rallezo.Services.Progress.Models.ProgressReportModel>, ReactiveUI.Primitives.RxVoid> command)
    {
        // Awaiting Execute's observable lasts until the command ends, then history is waited on.
        await ProgramUnderTest.WaitUntil(() => Now(command.CanExecute));
        await command.Execute(cropping.Progress);
        await cropping.History.WaitTillIdleAsync();
    }

    /// <summary>
    /// Takes the value an observable gives at subscribe time; an observable that gives none then
    /// reads as false.
    /// </summary>
    private static bool Now(IObservable<bool> values)
    {
        var now = false;
        using (values.Subscribe(value => now = value)) { }
        return now;
    }

    /// <summary>The content dialog the program shows, with the view model its view is bound to.</summary>
    private async Task<(FAContentDialog Dialog, T ViewModel)> DialogAsync<T>()
    {
        FAContentDialog? dialog = null;
        await ProgramUnderTest.WaitUntil(() =>
        {
            // Content dialogs are shown in the window's overlay layer; the one wanted is found by
            // the type of its content's data context.
            dialog = OverlayLayer.GetOverlayLayer(_window)?.GetVisualDescendants().OfType<FAContentDialog>()
                .FirstOrDefault(d => d.Content is Control { DataContext: T });
            return dialog != null;
        });
        return (dialog!, (T)((Control)dialog!.Content!).DataContext!);
    }

    /// <summary>
    /// Looks up the translated text for the key, as the program's own dialogs show it.
    /// </summary>
    private static string Text(string key) => Container.GetRequiredService<rallezo.Lang.TranslationSource>()[key];

    /// <summary>A PDF of one page for each width, each page with a bar whose place tells it apart.</summary>
    private string MakePdf(string name, params double[] widths)
    {
        using var document = new PdfSharp.Pdf.PdfDocument();
        foreach (var width in widths)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawRectangle(XBrushes.Black, 60, 60, width / 2, 20);
        }
        // Page height is left at PdfSharp's default, which the cropping test reads as 842.
        var path = Path.Join(_folder, name);
        document.Save(path);
        return path;
    }

    /// <summary>
    /// Opens the file anew at each call, so checks see what was last written to disk.
    /// </summary>
    private static List<PdfSharp.Pdf.PdfPage> Pages(string path)
    {
        using var document = PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        return document.Pages.Cast<PdfSharp.Pdf.PdfPage>().ToList();
    }

    /// <summary>
    /// Widths rounded to whole points, so 400.0 compares equal to 400.
    /// </summary>
    private static List<double> Widths(IFile file) => Pages(file.FullFileName).Select(page => Math.Round(page.Width.Point)).ToList();

    /// <summary>
    /// The page's content streams are joined into one and hex-encoded, so two reads compare as
    /// strings.
    /// </summary>
    private static string Content(string path, int page) =>
        Convert.ToHexString(Pages(path)[page].Contents.CreateSingleContent().Stream.Value);

    /// <summary>The fold-outs of the file's pages as opening it again reads them.</summary>
    private static List<FoldOutPageType> FoldOutsReadAgain(IFile file)
    {
        // A new model built from the path, so only what the file itself holds is read.
        var again = new PDFFileModel(file.FullFileName);
        Container.GetRequiredService<IPdfInitialisationService>().InitialisePages(again);
        return again.PageModels.Select(page => page.FoldOutPageType).ToList();
    }
}
