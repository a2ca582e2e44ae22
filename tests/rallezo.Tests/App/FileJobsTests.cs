using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using FluentAvalonia.UI.Controls;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using rallezo.Behaviors;
using rallezo.Services.FileNaming.Models;
using rallezo.ViewModels.Navigation;
using rallezo.Views;
using Xunit;
using Dialogs = rallezo.Interactions.Interactions;

namespace rallezo.Tests.App;

/// <summary>
/// The file jobs - adding PDFs, naming parts, tacet sheets, splitting, export, library search - run from their
/// screens in the program's own window, on PDFs made here.
/// </summary>
public sealed class FileJobsTests
{
    [AvaloniaFact]
    public async Task PDFs_dropped_on_a_tool_are_opened_in_name_order_as_one_undoable_step_and_others_are_refused()
    {
        var (window, navigation) = await ShowAsync(n => n.SplittingViewModel);
        var splitting = navigation.SplittingViewModel;
        var files = splitting.FilesContext.Files;
        var folder = NewFolder();
        var twoPages = MakePdf(folder, "Part 10.pdf", 2);
        var foldOut = MakePdf(folder, "Part 9.pdf", 1, info: ("/rallezo:foldouts", """[{"PageIndex":0,"PageType":2}]"""));
        var locked = MakePdf(folder, "Part 11.pdf", 1, password: "secret");
        var shown = new List<string>();
        using var asked = Dialogs.ShowPdfPasswordDialog.RegisterHandler(c => c.SetOutput("secret"));
        using var told = Dialogs.ShowContentDialog.RegisterHandler(c =>
        {
            shown.Add(c.Input.Content);
            c.SetOutput(FAContentDialogResult.None);
        });
        try
        {
            var list = DropTarget(window);
            await DropAsync(window, list, twoPages, locked, foldOut);
            await ProgramUnderTest.WaitUntil(() => files.Count == 3);

            Assert.Equal(["Part 9.pdf", "Part 10.pdf", "Part 11.pdf"], files.Select(f => f.FileNameExtension));
            Assert.Equal([1, 2, 1], files.Select(f => f.PageModels.Count));
            Assert.Equal(FoldOutPageType.Right, files[0].PageModels[0].FoldOutPageType);
            Assert.True(files[2].IsProtected);
            Assert.Equal("secret", files[2].Password);
            Assert.Empty(shown);
            // The shown file's thumbnails come back from the PDF worker.
            splitting.FilesContext.SelectedFile = files[1];
            await ProgramUnderTest.WaitUntil(() => splitting.SelectedFileViewModel?.Pages is { Count: 2 } pages
                                                   && pages.All(p => p.Thumbnail is not null));

            // The drop is one step: undone, all three files go.
            await splitting.History.WaitTillIdleAsync();
            await navigation.UndoRedo.UndoCommand.Execute();
            await ProgramUnderTest.WaitUntil(() => files.Count == 0);

            // A file that isn't a PDF is refused whole, with the others dropped beside it.
            var notes = Path.Join(folder, "notes.txt");
            File.WriteAllText(notes, "not a score");
            Assert.Equal(DragDropEffects.None, await DropAsync(window, list, notes, twoPages));
            Assert.Empty(files);

            // A file gone by the time it's dropped is reported by name.
            var gone = MakePdf(folder, "Part 12.pdf", 1);
            var item = (await window.StorageProvider.TryGetFileFromPathAsync(new Uri(gone)))!;
            File.Delete(gone);
            await DropAsync(window, list, item);
            await ProgramUnderTest.WaitUntil(() => shown.Count > 0);
            Assert.Contains(gone, Assert.Single(shown));
            Assert.Empty(files);
        }
        finally
        {
            files.Clear();
            await navigation.ForgetHistoryAsync();
        }
    }

    /// <summary>The program's window showing the tools, with the tab <paramref name="tab"/> picks.</summary>
    private static async Task<(MainWindow Window, MainNavigationViewModel Navigation)> ShowAsync(
        Func<MainNavigationViewModel, rallezo.ViewModels.TabViewModelBase> tab)
    {
        var window = await ProgramUnderTest.StartedAsync();
        var navigation = await ProgramUnderTest.ShowToolsAsync();
        // The window takes the program's dialogs once it has loaded; handlers a test adds after that come first.
        await ProgramUnderTest.WaitUntil(() => window.IsLoaded);
        navigation.SelectedTabViewModel = tab(navigation);
        window.UpdateLayout();
        return (window, navigation);
    }

    /// <summary>The list on the shown tab that files are dropped on.</summary>
    private static ListBox DropTarget(Window window) =>
        window.GetVisualDescendants().OfType<ListBox>()
            .Single(l => l.IsEffectivelyVisible && Interaction.GetBehaviors(l).OfType<ContextDropBehavior>().Any());

    private static async Task<DragDropEffects> DropAsync(Window window, Control target, params string[] paths)
    {
        var items = new List<Avalonia.Platform.Storage.IStorageItem>();
        foreach (var path in paths)
            items.Add((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(path)))!);
        return await DropAsync(window, target, [.. items]);
    }

    /// <summary>Drags <paramref name="items"/> from outside the program onto <paramref name="target"/> and drops them there.</summary>
    private static Task<DragDropEffects> DropAsync(Window window, Control target, params Avalonia.Platform.Storage.IStorageItem[] items)
    {
        var data = new DataTransfer();
        foreach (var item in items)
            data.Add(DataTransferItem.CreateFile(item));
        // Hit-testing goes by what was last rendered.
        window.CaptureRenderedFrame();
        var point = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        var effects = DragDropEffects.None;
        void Dropped(object? sender, DragEventArgs e) => effects = e.DragEffects;
        window.AddHandler(DragDrop.DropEvent, Dropped, RoutingStrategies.Bubble, handledEventsToo: true);
        window.DragDrop(point, RawDragEventType.DragEnter, data, DragDropEffects.Copy | DragDropEffects.Move, RawInputModifiers.None);
        window.DragDrop(point, RawDragEventType.DragOver, data, DragDropEffects.Copy | DragDropEffects.Move, RawInputModifiers.None);
        window.DragDrop(point, RawDragEventType.Drop, data, DragDropEffects.Copy | DragDropEffects.Move, RawInputModifiers.None);
        window.RemoveHandler(DragDrop.DropEvent, Dropped);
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
            graphics.DrawRectangle(XBrushes.Black, 60, 60 + 40 * i, 200, 20);
        }
        if (info is { } entry)
            document.Info.Elements.SetString(entry.Key, entry.Value);
        if (password is not null)
            document.SecuritySettings.UserPassword = password;
        var path = Path.Join(folder, name);
        document.Save(path);
        return path;
    }
}
