/*
 * Handles drag and drop on a ListBox of file models, both for PDFs dragged in from the file system
 * and for reordering items already in the list. Over, Enter and Drop run the same check pass of
 * Validate<T> with execution off, and Drop then calls Execute, which runs it again with execution
 * on to load, initialise and insert the dropped files or to copy, move or swap an item.
 * BeforeDragDrop and AfterDragDrop bracket an internal drag. Started records the pointer start,
 * dragged container, scroll viewer and offsets in fields. Moved and AutoScroll update transforms,
 * the target index and the scroll offset while hovering. Released applies the selection and resets
 * that shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.DragAndDrop;
using rallezo.Infrastructure.Sorting;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.ViewModels;

namespace rallezo.Behaviors;

/// <summary>
/// U is the type the target data context must have; its FilesContext.Files list is what drops
/// insert into and reorder.
/// </summary>
public class FilesDropHandler<U> : IDropHandler, IDragHandler where U : IContainsFiles
{
    /// <summary>
    /// Set once Validate&lt;T&gt; accepts an internal drag of a list item; while it is false Moved
    /// does nothing and Released leaves the selection alone.
    /// </summary>
    private bool _enableDrag;
    private Point? _start;
    private int _draggedIndex;
    /// <summary>
    /// Index the dragged item would land on, recomputed by Moved from container positions; -1 means
    /// no other item has been passed.
    /// </summary>
    private int _targetIndex;
    private ListBox? _listBox;
    private ListBoxItem? _draggedContainer;

    private ScrollViewer? _scrollViewer;
    private double? _initialOffsetY;
    /// <summary>
    /// Tracks the scroll offset as AutoScroll scrolls, so Moved can add the distance scrolled since
    /// the drag began (_offsetY minus _initialOffsetY) to the pointer movement.
    /// </summary>
    private double? _offsetY;
    private double? _maxOffsetY;

    /// <summary>
    /// Distance either side of the scroll viewer's top or bottom edge within which AutoScroll
    /// scrolls one line per drag-over event.
    /// </summary>
    private int _tolerance = 20;


    public void BeforeDragDrop(object sender, PointerEventArgs e, object? context)
    {
        // Started needs a Control to find the enclosing ListBox, so other senders start nothing.
        if (sender is not Control control)
            return;

        Started(control, e);
    }

    public void AfterDragDrop(object sender, PointerEventArgs e, object? context)
    {
        Released();
    }

    /// <summary>
    /// With bExecute false this only reports whether the drop is acceptable; with bExecute true it
    /// also changes the list. File-system drops are handled first. Otherwise the drag is treated as
    /// an internal drag of sourceContext, and the event's drag effect chooses between copy, move
    /// and swap.
    /// </summary>
    private async Task<bool> Validate<T>(ListBox listBox, DragEventArgs e, object? sourceContext, object? targetContext, bool bExecute) where T : FileModel
    {
        Exception? ex = null;
        var fileService = App.GetService<IFileService>(); 
        var pdfInitialisationService = App.GetService<IPdfInitialisationService>(); 
        var trans = App.GetService<Lang.TranslationSource>();

        int index = -1;

        // The target must be a U and some control must lie under the pointer, or the drop is
        // refused.
        if (targetContext is not U vm || (listBox as Visual)?.GetVisualAt(e.GetPosition(listBox)) is not Control control)
            return false;

        if ((control as StyledElement)?.DataContext is T targetModel)
        {
            // index is the slot before the first insert, because each insert uses ++index.
            // Dropping on the file at index 2 puts the first new file at 3, just after it; with
            // -1, not over a file, the first new file goes to 0.
            index = vm.FilesContext.Files.IndexOf(targetModel);
        }
        else
        {
            // Not over a file, so insert at the start
            index = -1;
        }

        if (e.DataTransfer.Contains(DataFormat.File))
        {
            // Do not allow non-pdf or directories with other than pdf files
            var files = e.DataTransfer.TryGetFiles() ?? [];
            // Local paths of the dropped items, each of which may be a file or a directory.
            List<string> paths = files.Select(f => f.Path.LocalPath).ToList();

            // Any non-PDF file, or any directory with a non-PDF file at its top level, rejects the
            // whole drop before anything is loaded. The extension is lower-cased first, so .PDF
            // passes.
            for (int x = 0; x < paths.Count; x++)
            {
                if (Directory.Exists(paths[x]))
                {
                    // Directory is dropped, only accept it when its top level holds PDF files only
                    foreach (var fn in Directory.GetFiles(paths[x], "*", SearchOption.TopDirectoryOnly).ToList())
                    {
                        if (Path.GetExtension(fn).ToLower() != ".pdf")
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    if(Path.GetExtension(paths[x]).ToLower() != ".pdf")
                    {
                        return false;
                    }
                }
            }

            if (bExecute)
            {
                // Avoid race condition by pushing the prepare to a list first, so it doesn't change
                // while initialising the pages
                List<IFile?> filesToInitialise = [];
                

                // Sorted with OrderByAlphaNumeric, so the insertion order follows that sort rather
                // than the order the drag source supplied.
                paths = paths.OrderByAlphaNumeric(x => x).ToList();

                // firstFile makes the first inserted file the selected one; loadFailed ends the
                // outer loop once any load fails.
                bool firstFile = true;
                bool loadFailed = false;
                for (int x = 0; x < paths.Count && !loadFailed; x++)
                {
                    // Could be either a file or a directory

                    if (Directory.Exists(paths[x]))
                    {
                        // Directory is dropped, add all files at its top level
                        var filePaths = Directory.GetFiles(paths[x], "*", SearchOption.TopDirectoryOnly).ToList();
                        // Files from a directory go in the order Directory.GetFiles returns them;
                        // only the dropped paths themselves were sorted.
                        foreach (var fn in filePaths)
                        {
                            FileModel newFile;
                            if(Path.GetExtension(fn).ToLower().Equals(".pdf"))
                                newFile = new PDFFileModel(fn);
                            else 
                                newFile = new FileModel(fn);
                            
                            // Task.Run moves page initialisation off the UI thread; a failure is
                            // kept in ex and reported after the await.
                            try
                            {
                                // Initialise the list of selected & enabled pages
                                await Task.Run(() => pdfInitialisationService.InitialisePages(newFile));
                            }
                            catch (Exception e1)
                            { 
                                ex = e1;
                            }

                            if (ex is not null)
                            {
                                await Interactions.Notifier.NotifyGenericErrors(trans, ex, "Could not load " + newFile.FullFileName);
                                // Breaking here stops processing the remaining paths. Items
                                // already inserted before the failure stay in the list.
                                loadFailed = true;
                                break;
                            }

                            ex = null;

                            filesToInitialise.Add(newFile);
                            newFile.IsSelected = true;
                            // Pre-increment keeps the inserted files consecutive: they go to
                            // index+1, index+2 and so on.
                            InsertItem(vm.FilesContext.Files, newFile, ++index);

                            if (firstFile)
                            {
                                vm.FilesContext.SelectedFile = newFile;
                                firstFile = false;
                            }
                        }
                    }
                    else
                    {
                        // A single dropped file follows the same load, insert and select steps as
                        // each file in a directory.
                        FileModel newFile;
                        if (Path.GetExtension(paths[x]).ToLower().Equals(".pdf"))
                            newFile = new PDFFileModel(paths[x]);
                        else
                            newFile = new FileModel(paths[x]);

                        try
                        {
                            // Initialise the list of selected & enabled pages
                            await Task.Run(() => pdfInitialisationService.InitialisePages(newFile));
                        }
                        catch (Exception e1)
                        {
                            ex = e1;
                        }

                        if (ex is not null)
                        {
                            await Interactions.Notifier.NotifyGenericErrors(trans, ex, "Could not load " + newFile.FullFileName);
                            loadFailed = true;
                            break;
                        }

                        ex = null;

                        filesToInitialise.Add(newFile);
                        newFile.IsSelected = true;
                        InsertItem(vm.FilesContext.Files, newFile, ++index);
                        if (firstFile)
                        {
                            vm.FilesContext.SelectedFile = newFile;
                            firstFile = false;
                        }
                    }
                }

                // Properties are populated in a second pass, after every file is in the list. A
                // failure here is reported but does not stop the loop or change the result.
                ex = null;
                // Every file is attempted even after an earlier one fails here.
                foreach (var file in filesToInitialise)
                {
                    try
                    {
                        await Task.Run(() => fileService.PopulatePropertiesAndSetPrintDefaultsAsync(file));
                    }
                    catch (Exception e1)
                    { 
                        ex = e1;
                    }

                    if (ex is not null)
                    {
                        await Interactions.Notifier.NotifyGenericErrors(trans, ex, "Could not initialise " + file.FullFileName);
                    }

                    ex = null;
                }

                // A failed load makes Execute return false, yet files inserted before the failure
                // stay and have had their properties populated.
                if (loadFailed)
                    return false;
            }

            // Any drop carrying files ends here; the internal-drag branches below run only when no
            // files are in the data.
            return true;
        }

        // An internal drag needs the source data context to be a model already in this list, plus
        // a container recorded by Started.
        if (sourceContext is not T sourceModel)
            return false;

        int sourceIndex = vm.FilesContext.Files.IndexOf(sourceModel);
        if (sourceIndex < 0)
            return false;

        if (_draggedContainer is null)
            return false;

        // Set during the check pass as well, so Moved animates while hovering and Released applies
        // the selection.
        _enableDrag = true;
        if (e.DragEffects == DragDropEffects.Copy)
        {
            // Copy acts only on execute and only with a target index from Moved; with -1 it still
            // returns true and changes nothing.
            if (bExecute & (_targetIndex >= 0))
            {
                // The copy is a plain FileModel whose path is the source's path with _copy
                // appended.
                var clone = new FileModel(sourceModel.FullFileName + "_copy");
                // Read before the await, since _targetIndex is a field that later events or
                // Released can change while pages initialise.
                int targetIndex = _targetIndex;

                await Task.Run(() => pdfInitialisationService.InitialisePages(clone));
                InsertItem(vm.FilesContext.Files, clone, targetIndex + 1);
            }
            return true;
        }
        else if (e.DragEffects == DragDropEffects.Move)
        {
            if (bExecute & (_targetIndex >= 0))
            {
                MoveItem(vm.FilesContext.Files, sourceIndex, _targetIndex);
            }
            else if (bExecute)
            {
                // With no target index the item is moved onto its own index, so the order stays
                // the same and Released selects the source index.
                _targetIndex = sourceIndex;
                MoveItem(vm.FilesContext.Files, sourceIndex, _targetIndex);
            }
            return true;
        }
        else if (e.DragEffects == DragDropEffects.Link)
        {
            if (bExecute & (_targetIndex >= 0))
            {
                // Link exchanges the dragged item with the target item instead of shifting the
                // items between them.
                SwapItem(vm.FilesContext.Files, sourceIndex, _targetIndex);
            }
            return true;
        }

        // Any other effect, such as None, refuses the drop.
        return false;
    }

    protected void InsertItem<T>(IList<T> items, T item, int index)
    {
        // IList.Insert accepts an index from 0 to items.Count and throws outside that range.
        items.Insert(index, item);
    }

    /// <summary>
    /// Check pass used by Over, Enter and Drop; state is ignored, and the event source must be a
    /// Control and the sender a ListBox.
    /// </summary>
    public async Task<bool> Validate(object sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
        if (e.Source is not Control control)
            return false;

        if (sender is not ListBox listBox)
            return false;

        if (!await Validate<FileModel>(listBox, e, sourceContext, targetContext, false))
            return false;

        return true;
    }

    /// <summary>
    /// Same guards as the check pass, but runs Validate&lt;T&gt; with execution on, so this is
    /// where the list changes.
    /// </summary>
    public async Task<bool> Execute(object sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
        if (e.Source is not Control control)
            return false;

        if (sender is not ListBox listBox)
            return false;

        if (!await Validate<FileModel>(listBox, e, sourceContext, targetContext, true))
            return false;

        return true;
    }

    /// <summary>
    /// The container and scroll viewer are looked up only when not already set, so a second call
    /// before Released keeps them and renews only the ListBox and start point.
    /// </summary>
    private void Started(Control control, PointerEventArgs e)
    {
        var listBox = control.FindAncestorOfType<ListBox>();
        if (listBox is null)
        {
            return;
        }

        _listBox = listBox;
        _start = e.GetPosition(listBox);

        if (_draggedContainer is null)
        {
            if (_start is Point start)
            {
                var visual = listBox.GetVisualAt(start);
                _draggedContainer = visual?.FindAncestorOfType<ListBoxItem>();
                if (_draggedContainer is not null)
                {
                    // The dragging class lets styles mark the dragged item; Released removes it.
                    _draggedContainer.Classes.Add("dragging");
                }

                // Each container found gets a fresh TranslateTransform; Moved casts to that type
                // and skips containers whose RenderTransform is null.
                AddTransforms(listBox);
            }
        }

        if (_scrollViewer is null)
        {
            // Found by its template name; if none matches, AutoScroll does nothing and Moved
            // returns early because _offsetY stays null.
            _scrollViewer = listBox.GetVisualDescendants()
                        .OfType<ScrollViewer>()
                        .FirstOrDefault(sv => sv.Name == "PART_VerticalScrollViewer");
            if (_scrollViewer is not null)
            {
                _initialOffsetY = _scrollViewer.Offset.Y;
                _offsetY = _initialOffsetY;
                _maxOffsetY = _scrollViewer.ScrollBarMaximum.Y;
            }
        }
    }

    private void Released()
    {
        // Resets whatever Started set up; the selection only changes when Validate enabled the drag.
        if (_enableDrag || _listBox is not null)
        {
            RemoveTransforms(_listBox);

            if (_enableDrag && _listBox is not null)
            {
                // _targetIndex may be -1 here, which leaves no item selected.
                _listBox.SelectedIndex = _targetIndex;
            }

            if (_draggedContainer is not null)
            {
                _draggedContainer.Classes.Remove("dragging");
            }

            // Reset so the next Started looks up the container and scroll viewer afresh.
            _draggedIndex = -1;
            _targetIndex = -1;
            _enableDrag = false;
            _listBox = null;
            _draggedContainer = null;
            _offsetY = null;
            _initialOffsetY = null;
            _scrollViewer = null;
            _start = null;
        }
    }

    private void AddTransforms(ItemsControl? itemsControl)
    {
        if (itemsControl is null)
        {
            return;
        }

        for (var i = 0; i < itemsControl.ItemCount; i++)
        {
            // ContainerFromIndex can return null for an index with no container, and those indexes
            // are skipped.
            var container = itemsControl.ContainerFromIndex(i);
            if (container is not null)
            {
                container.RenderTransform = new TranslateTransform();
            }
        }
    }

    private void RemoveTransforms(ItemsControl? itemsControl)
    {
        if (itemsControl is null)
        {
            return;
        }

        for (var i = 0; i < itemsControl.ItemCount; i++)
        {
            var container = itemsControl.ContainerFromIndex(i);
            if (container is not null)
            {
                container.RenderTransform = null;
            }
        }

        if (_draggedContainer is not null)
        {
            _draggedContainer.RenderTransform = null;
        }
    }

    /// <summary>
    /// Moves the dragged container with the pointer and slides the items it passes out of its way,
    /// rebuilding _targetIndex from -1 on every call.
    /// </summary>
    private void Moved(object? sender, DragEventArgs e)
    {
        if (_listBox?.Items is null || _draggedContainer?.RenderTransform is null || !_enableDrag ||
            !_offsetY.HasValue || !_initialOffsetY.HasValue || !_start.HasValue)
        {
            return;
        }
        var point = e.GetPosition(_listBox);
        // Example: start Y 100, pointer now at 160 and the view scrolled down 20 since the drag
        // began give offsetY = 160 - 100 + 20 = 80, so the item is drawn 80 units below its
        // laid-out place.
        var scrollOffset = _offsetY.Value - _initialOffsetY.Value;
        var offsetY = point.Y - _start.Value.Y + scrollOffset;
        ((TranslateTransform)_draggedContainer.RenderTransform).Y = offsetY;

        _draggedIndex = _listBox.IndexFromContainer(_draggedContainer);
        _targetIndex = -1;

        var draggedBounds = _draggedContainer.Bounds;

        var draggedStart = draggedBounds.Y;
        // draggedCenter is the dragged item's top edge after the offset and draggedEnd its bottom
        // edge, in the same layout coordinates as the other containers' bounds.
        var draggedCenter = draggedBounds.Y + offsetY;
        var draggedEnd = draggedBounds.Y + offsetY + draggedBounds.Height;

        for (var i = 0; i < _listBox.Items.Count; i++)
        {
            if (_listBox.ContainerFromIndex(i) is not { } container
                || container.RenderTransform is null
                || container == _draggedContainer)
            {
                continue;
            }

            var bounds = container.Bounds;
            var start = bounds.Y;
            var center = bounds.Y + bounds.Height / 2;
            var index = _listBox.IndexFromContainer(container);
            // An item below the dragged one whose centre the dragged bottom edge has reached
            // slides up by one item height, and the largest such index wins. Example: items 30
            // high, item 1 at Y 30 moved 40 has its bottom at 100, past item 2's centre 75 but
            // short of item 3's centre 105, so the target is 2.
            if (start > draggedStart && draggedEnd >= center)
            {
                ((TranslateTransform)container.RenderTransform).Y = -draggedBounds.Height;

                _targetIndex = _targetIndex == -1
                    ? index
                    : index > _targetIndex
                        ? index
                        : _targetIndex;

                continue;
            }

            // Likewise an item above whose centre the dragged top edge has risen to slides down by
            // one item height, and the smallest such index becomes the target.
            if (start < draggedStart && draggedCenter <= center)
            {
                ((TranslateTransform)container.RenderTransform).Y = draggedBounds.Height;

                _targetIndex = _targetIndex == -1
                    ? index
                    : index < _targetIndex
                        ? index
                        : _targetIndex;

                continue;
            }

            ((TranslateTransform)container.RenderTransform).Y = 0;
        }
    }

    public async void Over(object sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
        // With execution off Validate<T> reaches no await, so the check finishes before this
        // handler returns and the effects are set during the event.
        if (!await Validate(sender, e, sourceContext, targetContext, null))
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
        }
        else
        {
            e.DragEffects |= (DragDropEffects.Copy |
                              DragDropEffects.Move | 
                              DragDropEffects.Link);
            e.Handled = true;
        }

        // These run even when the drop is refused; Moved returns early unless an internal drag was
        // accepted.
        Moved(sourceContext, e);
        AutoScroll(sender, e);
    }

    /// <summary>
    /// Scrolls one line while the pointer, measured in the PART_MainGrid ancestor's coordinates, is
    /// within _tolerance of the scroll viewer's top or bottom edge, and keeps _offsetY in step for
    /// Moved.
    /// </summary>
    public void AutoScroll(object? sender, DragEventArgs e)
    {
        if (e.Source is not Control control)
        {
            return;
        }

        if (sender is ListBox listBox && _scrollViewer is not null)
        {
            var mainGrid = _scrollViewer
                .GetVisualAncestors()
                .OfType<Grid>()
                .FirstOrDefault(g => g.Name == "PART_MainGrid");
            if (mainGrid is not null)
            {
                var position = e.GetPosition(mainGrid);

                if (position.Y < _scrollViewer.Bounds.Top + _tolerance &&
                    position.Y > _scrollViewer.Bounds.Top - _tolerance)
                {
                    if (_offsetY is > 0)
                    {
                        // Example: _offsetY 10 with a small change of 16 becomes 0 rather than -6.
                        _offsetY = Math.Max(0, _offsetY.Value - _scrollViewer.SmallChange.Height);
                        _scrollViewer.LineUp();
                    }
                }
                else if (position.Y < _scrollViewer.Bounds.Bottom + _tolerance &&
                         position.Y > _scrollViewer.Bounds.Bottom - _tolerance)
                {
                    // A lifted comparison with null is false, so with no known offset or maximum
                    // nothing scrolls down.
                    if (_offsetY < _maxOffsetY)
                    {
                        _offsetY += _scrollViewer.SmallChange.Height;
                        _scrollViewer.LineDown();
                    }
                }
            }
        }
    }
    /// <summary>
    /// Same check and effects as Over, without moving items or scrolling.
    /// </summary>
    public async void Enter(object? sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
        if (!await Validate(sender, e, sourceContext, targetContext, null))
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
        }
        else
        {
            e.DragEffects |= (DragDropEffects.Copy |
                              DragDropEffects.Move | 
                              DragDropEffects.Link);
            e.Handled = true;
        }
    }

    /// <summary>
    /// This synchronous interface member returns false; checks in this class go through the
    /// asynchronous Validate called from Over, Enter and Drop.
    /// </summary>
    bool IDropHandler.Validate(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
        return false;
    }

    public async void Drop(object sender, DragEventArgs e, object? sourceContext, object? targetContext)
    {
        // The check pass completes before the drop event returns, so the effects reach the drag
        // source; Execute then inserts the files.
        if (!await Validate(sender, e, sourceContext, targetContext, null))
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        e.DragEffects |= (DragDropEffects.Copy |
                          DragDropEffects.Move | 
                          DragDropEffects.Link);
        e.Handled = true;
        await Execute(sender, e, sourceContext, targetContext, null);
    }

    /// <summary>
    /// Returns false; changes are made through the asynchronous Execute that Drop awaits.
    /// </summary>
    bool IDropHandler.Execute(object? sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
    {
        return false;
    }

    public void Leave(object sender, RoutedEventArgs e)
    {
        Cancel(sender, e);
    }

    public void Cancel(object sender, RoutedEventArgs e)
    {

    }
    /// <summary>
    /// Moving down removes first and then inserts at targetIndex in the shorter list: A B C D with
    /// source 0 and target 2 gives B C A D. Moving up removes and inserts the same way: source 3,
    /// target 1 gives A D B C.
    /// </summary>
    protected void MoveItem<T>(IList<T> items, int sourceIndex, int targetIndex)
    {
        if (sourceIndex < targetIndex)
        {
            var sourceItem = items[sourceIndex];
            items.RemoveAt(sourceIndex);
            items.Insert(targetIndex, sourceItem);
        }
        else
        {
            var removeIndex = sourceIndex + 1;
            if (items.Count + 1 > removeIndex)
            {
                var sourceItem = items[sourceIndex];
                items.RemoveAt(removeIndex - 1);
                items.Insert(targetIndex, sourceItem);
            }
        }
    }

    /// <summary>
    /// Exchanges only the two items: A B C D with source 0 and target 2 gives C B A D. Both indexes
    /// must be in range.
    /// </summary>
    protected void SwapItem<T>(IList<T> items, int sourceIndex, int targetIndex)
    {
        var sourceItem = items[sourceIndex];
        var targetItem = items[targetIndex];
        items[targetIndex] = sourceItem;
        items[sourceIndex] = targetItem;
    }
}
