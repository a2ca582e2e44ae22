/*
 * Lets a list box accept PDF files and folders dragged onto it and insert them as file models into
 * a FileNamingViewModel. Enter and Over run a check-only pass that rejects the drag if any dropped
 * path, or any file listed in a dropped folder, lacks a .pdf extension. Drop runs the same pass in
 * execute mode: it sorts the paths, prepares each file's pages on a worker thread and inserts it
 * just after the previously inserted one. The first insert goes after the item under the pointer.
 * Exceptions from the drag handlers go to RefuseAsync, which refuses the drop and notifies the
 * user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.DragAndDrop;
using rallezo.Infrastructure.Sorting;
using rallezo.Interactions;
using rallezo.Services;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Pdf;
using rallezo.ViewModels.FileNaming;

namespace rallezo.Behaviors;

public class ItemsListBoxDropHandler : IDropHandler
{
    /// <summary>
    /// Both services are null when the parameterless constructor is used, and are then fetched from
    /// App.GetService at the point of use.
    /// </summary>
    private readonly IPdfInitialisationService? _pdfInitialisationService;
    private readonly Lang.TranslationSource? _translationSource;
    /// <summary>
    /// Half-height in pixels of the band around the scroll viewer's top and bottom edges where
    /// AutoScroll scrolls.
    /// </summary>
    private int _tolerance = 20;

    public ItemsListBoxDropHandler()
    {
    }

    public ItemsListBoxDropHandler(IPdfInitialisationService pdfInitialisationService,
        Lang.TranslationSource translationSource)
    {
        _pdfInitialisationService = pdfInitialisationService;
        _translationSource = translationSource;
    }

    /// <summary>
    /// Shared by check and execute: with bExecute false it only validates, with true it also loads
    /// and inserts. It returns false when the target context is not a FileNamingViewModel, nothing
    /// is under the pointer, no file data is present or any path is not a PDF.
    /// </summary>
    private async Task<bool> Validate<T>(ListBox listBox, DragEventArgs e, object? sourceContext, object? targetContext, bool bExecute) where T : FileViewModel
    {
        var index = -1;
        
        if (targetContext is not FileNamingViewModel vm)
        {
            return false;
        }

        if (listBox.GetVisualAt(e.GetPosition(listBox)) is not Control c) return false;
        var target = c.DataContext as T;

        // This is null when the pointer is over empty space or an item whose data context is not
        // T. The index then stays -1, and InsertionIndex clamps -1 + 1 to 0, so the drop goes to
        // the top of the list.
        var after = target?.FileModel as FileModel;
        if (after is not null)
        {
            index = vm.Files.IndexOf(after);
        }
        
        if (e.DataTransfer.Contains(DataFormat.File))
        {
            // Dropped folders are expanded below, so a single non-PDF file inside a folder rejects
            // the whole drop. Comparing in lower case also accepts ".PDF".
            var files = e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>();
            var paths = files.Select(f => f.Path.LocalPath).ToList();
            for (var i = 0; i < paths.Count; i++)
            {
                if (Directory.Exists(paths[i]))
                {
                    foreach (var path in FolderFiles.InNameOrder(paths[i]))
                    {
                        if (Path.GetExtension(path).ToLower() != ".pdf") return false;
                    }
                }
                else if (Path.GetExtension(paths[i]).ToLower() != ".pdf") return false;
            }
            if (bExecute)
            {
                var pdfInitialisationService = _pdfInitialisationService ?? App.GetService<IPdfInitialisationService>(); 
                var translationSource = _translationSource ?? App.GetService<Lang.TranslationSource>();
                // The loading work is handed to AddFilesAsync as a delegate, and whatever it
                // returns becomes the drop result.
                return await vm.AddFilesAsync(async () =>
                {
                    Exception? loadException = null;
                    // Sorting happens after validation and only changes the order in which
                    // top-level paths are loaded and inserted.
                    paths = paths.OrderByAlphaNumeric(x => x).ToList();
                    for (var i = 0; i < paths.Count; i++)
                    {
                        if (Directory.Exists(paths[i]))
                        {
                            var filePaths = FolderFiles.InNameOrder(paths[i]);
                            foreach (var path in filePaths)
                            {
                                FileModel file;
                                if (Path.GetExtension(path).ToLower().Equals(".pdf"))
                                {
                                    file = new PDFFileModel(path);
                                }
                                else
                                {
                                    file = new FileModel(path);
                                }

                                try
                                {
                                    // Page preparation runs on the thread pool. If it throws, the
                                    // exception surfaces at the await and is caught below.
                                    await Task.Run(() => { pdfInitialisationService.InitialisePages(file); });

                                }
                                catch (Exception ex)
                                {

                                    loadException = ex;

                                }
                                // The first failure reports the file's name and stops the loop.
                                // Files inserted before it stay in the list.
                                if (loadException != null)
                                {
                                    await Notifier.NotifyGenericErrors(translationSource, loadException, translationSource.GetStringWithLiteralArguments("CouldNotLoadFile", file.FullFileName));
                                    return false;
                                }
                                loadException = null;

                                // The index is recomputed from the last inserted file so dropped
                                // files keep their order. Dropping two files on the item at
                                // position 2 gives 3 for the first, then IndexOf(first) 3 + 1 = 4
                                // for the second.
                                index = InsertionIndex(vm.Files, after, index);
                                InsertItem(vm.Files, file, index);
                                after = file;
                            }
                        }
                        else
                        {
                            FileModel file;
                            if (Path.GetExtension(paths[i]).ToLower().Equals(".pdf"))
                            {
                                file = new PDFFileModel(paths[i]);
                            }
                            else
                            {
                                file = new FileModel(paths[i]);
                            }

                            try
                            {
                                await Task.Run(() => { pdfInitialisationService.InitialisePages(file); });
                            }
                            catch (Exception ex)
                            {

                                loadException = ex;
                            }

                            if (loadException != null)
                            {
                                await Notifier.NotifyGenericErrors(translationSource, loadException, translationSource.GetStringWithLiteralArguments("CouldNotLoadFile", file.FullFileName));
                                return false;
                            }
                            loadException = null;

                            index = InsertionIndex(vm.Files, after, index);
                            InsertItem(vm.Files, file, index);
                            after = file;
                        }

                    }

                    // Reached only when every path loaded and was inserted.
                    return true;
                });
            }
            // Reached only in the check pass, because the execute pass returns above.
            return true;
        }

        // Drags that carry no file data, such as plain text, are refused.
        return false;
    }

    protected void InsertItem<T>(IList<T> items, T item, int index)
    {
        items.Insert(index, item);
    }

    /// <summary>
    /// Returns the slot right after `after` while it is still in the list. Otherwise it returns
    /// index + 1 clamped to the range 0 to Count, so a stale index of 5 in a three-item list gives
    /// 3, an append.
    /// </summary>
    private static int InsertionIndex<T>(IList<T> items, T? after, int index) where T : class
    {
        var insertAfter = after is not null ? items.IndexOf(after) : -1;
        if (insertAfter < 0)
            return Math.Clamp(index + 1, 0, items.Count);

        return insertAfter + 1;
    }


    public async Task<bool> Validate(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
        // Both entry points require a Control event source and a ListBox sender, because the
        // pointer lookup and scrolling need the list box.
        if (e.Source is not Control || sender is not ListBox listBox)
            return false;

        return await Validate<FileViewModel>(listBox, e, sourceContext, targetContext, false);
    }

    public async Task<bool> Execute(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
        if (e.Source is not Control || sender is not ListBox listBox)
            return false;
     
        return await Validate<FileViewModel>(listBox, e, sourceContext, targetContext, true);
       
    }


    /// <summary>
    /// Async void, so every exception is caught here and passed to RefuseAsync instead of escaping.
    /// Each pointer move re-runs the full check, including listing dropped folders.
    /// </summary>
    public async void Over(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
        try
        {
            var result = await Validate(sender, e, sourceContext, targetContext, null);
            if (!result)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true;
            }
            else
            {
                // This ORs the copy, move and link flags into whatever effects the event already
                // carries.
                e.DragEffects |= (DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
                e.Handled = true;
            }

            // Edge scrolling runs whether the drag was accepted or refused.
            AutoScroll(sender, e);
        }
        catch (Exception exception)
        {
            await RefuseAsync(e, exception);
        }
    }

    public void AutoScroll(object? sender, DragEventArgs e)
    {
        if (e.Source is Control sourceControl)
        {
            if (sender is ListBox listbox)
            {
                // Without an ancestor ScrollViewer in the logical tree, no scrolling happens.
                var scrollviewer = listbox.FindLogicalAncestorOfType<ScrollViewer>();
                if (scrollviewer != null)
                {
                    var position = e.GetPosition(scrollviewer);

                    // The position is the scroll viewer's own, so its top is 0 and its bottom its
                    // height: with tolerance 20, a pointer Y strictly between -20 and 20 scrolls one
                    // line up. The bottom edge is checked only when the top band misses.
                    if ((position.Y < _tolerance) && (position.Y > -_tolerance))
                    {
                        scrollviewer.LineUp();
                    }
                    else if ((position.Y < (scrollviewer.Bounds.Height + _tolerance)) && (position.Y > (scrollviewer.Bounds.Height - _tolerance)))
                    {
                        scrollviewer.LineDown();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Same check as Over, but without edge scrolling.
    /// </summary>
    public async void Enter(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
        try
        {
            var result = await Validate(sender, e, sourceContext, targetContext, null);
            if (!result)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.DragEffects |= (DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
            e.Handled = true;
        }
        catch (Exception exception)
        {
            await RefuseAsync(e, exception);
        }
    }

    public async void Drop(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
        try
        {
            // The check pass completes without awaiting, so the drag effects are set before the
            // drop event returns. Loading then finishes inside Execute.
            var accepted = Validate(sender, e, sourceContext, targetContext, null).GetAwaiter().GetResult();
            e.DragEffects = accepted
                ? e.DragEffects | (DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link)
                : DragDropEffects.None;
            e.Handled = true;
            var result = await Execute(sender, e, sourceContext, targetContext, null);
            if (!result)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.DragEffects |= (DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
            e.Handled = true;
        }
        catch (Exception exception)
        {
            await RefuseAsync(e, exception);
        }
    }

    /// <summary>
    /// Marks the drag as handled and refused, then shows the error through Notifier with the
    /// translation source.
    /// </summary>
    private async Task RefuseAsync(DragEventArgs e, Exception ex)
    {
        e.DragEffects = DragDropEffects.None;
        e.Handled = true;
        
        var translationSource = _translationSource ?? App.GetService<Lang.TranslationSource>();
        
        // The ServiceException branch calls Notifier with the exception typed as ServiceException,
        // so any overload for that type is chosen.
        if (ex is ServiceException serviceException)
        {
            await Notifier.NotifyGenericErrors(translationSource, serviceException);
        }
        else
        {
            await Notifier.NotifyGenericErrors(translationSource, ex);
        }
    }

    /// <summary>
    /// Leaving the list box is treated as a cancel, and Cancel does nothing, so no state needs
    /// resetting.
    /// </summary>
    public void Leave(object? sender, RoutedEventArgs e)
    {
        Cancel(sender, e);
    }

    public void Cancel(object? sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// The synchronous interface members always refuse; the async overloads do the real work.
    /// </summary>
    bool IDropHandler.Validate(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
      return false;
    }

    bool IDropHandler.Execute(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
      return false;
    }
}
