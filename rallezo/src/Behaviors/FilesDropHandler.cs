/*
 * Handles dragging PDF files, or folders of PDFs, onto a ListBox whose data context is a U holding
 * a file list. Enter, Over and Drop all route through the private Validate<T>. Enter and Over call
 * it in check-only mode to set the drag effects, and Over also auto-scrolls. Drop calls it in
 * execute mode, which loads pages off the UI thread, inserts each file after the previous one
 * starting below the item under the pointer, and records everything as one history step. Services
 * come from the constructor or, when null, from App.GetService at the moment they are needed.
 * Exceptions in the async void handlers are routed to RefuseAsync. As a drag handler it also lets
 * rows of the list be dragged within it: moved, copied or swapped with the row they are dropped on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.DragAndDrop;
using rallezo.Infrastructure.Sorting;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Helpers;
using rallezo.Services.Pdf;
using rallezo.ViewModels;

namespace rallezo.Behaviors
{
    /// <summary>
    /// U is the type the drop target's data context must have; any other target context is refused.
    /// </summary>
    public class FilesDropHandler<U> : IDropHandler, IDragHandler
    where U : IContainsFiles
    {
        private bool _enableDrag;
        private Point? _start;
        private int _draggedIndex;
        private int _targetIndex;
        private ListBox? _listBox;
        private ListBoxItem? _draggedContainer;

        private ScrollViewer? _scrollViewer;
        private double? _initialOffsetY;
        private double? _offsetY;
        private double? _maxOffsetY;

        public void BeforeDragDrop(object sender, PointerEventArgs e, object? context)
        {
            if (sender is not Control control)
                return;

            Started(control, e);
        }

        public void AfterDragDrop(object sender, PointerEventArgs e, object? context)
        {
            Released();
        }

        /// <summary>
        /// Leaves all three services null, so each is resolved through App.GetService when first
        /// used.
        /// </summary>
        public FilesDropHandler()
        {
        }
        /// <summary>
        /// Any null argument falls back to App.GetService at the point of use rather than here.
        /// </summary>
        public FilesDropHandler(IFileService? fileService, IPdfInitialisationService? pdfInitialisationService, TranslationSource? translationSource)
        {
            _fileService = fileService;
            _pdfInitialisationService = pdfInitialisationService;
            _translationSource = translationSource;
        }
        /// <summary>
        /// With bExecute false this only decides whether the drop is acceptable; with true it also
        /// inserts the files. Enter, Over and Drop therefore share exactly the same acceptance
        /// rules.
        /// </summary>
        private async Task<bool> Validate<T>(ListBox listBox, DragEventArgs e, object sourceContext, object targetContext, bool bExecute)
            where T : FileModel
        {

            // Stays -1 when no file item is under the pointer, which InsertionIndex turns into
            // position 0.
            int index = -1;
            U vm;

            if (targetContext is not U) { return false; }
            vm = (U)targetContext;

            // Dropping where no control is hit refuses the drop.
            if (listBox.GetVisualAt(e.GetPosition(listBox)) is not Control target) { return false; }

            // The hit control's DataContext is the list item under the pointer; when it is a file,
            // new files go directly after it, otherwise after stays null.
            FileModel? after = target.DataContext as T;

            if (after is not null)
            {
                index = vm.FilesContext.Files.IndexOf(after);
            }

            // Only file drops are accepted; every other data format falls through to return false.
            if (e.DataTransfer.Contains(DataFormat.File))
            {

                // A null result is treated as empty, and an empty set passes the checks below.
                IStorageItem[] dropped = e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>();
                List<string> paths = dropped.Select(f => f.Path.LocalPath).ToList();
                // One non-PDF anywhere refuses the whole drop, including any file inside a dropped
                // folder; the extension test ignores case.
                for (int i = 0; i < paths.Count; i++)
                {
                    if (Directory.Exists(paths[i]))
                    {
                        foreach (string fileName in FolderFiles.InNameOrder(paths[i]))
                        {
                            if (Path.GetExtension(fileName).ToLower() != (".pdf"))
                            {
                                return false;
                            }
                        }
                    }
                    else if (Path.GetExtension(paths[i]).ToLower() != (".pdf"))
                    {
                        return false;
                    }
                }

                if (bExecute)
                {
                    IFileService fileService = (_fileService ?? App.GetService<IFileService>())!;
                    IPdfInitialisationService pdfInitialisationService = (_pdfInitialisationService ?? App.GetService<IPdfInitialisationService>())!;
                    TranslationSource translationSource = (_translationSource ?? App.GetService<TranslationSource>())!;

                    // Waits for earlier history work to finish so all insertions below are
                    // recorded under this single AddFiles step, which the finally block closes.
                    await vm.History.WaitTillIdleAsync();
                    var step = vm.History.BeginStep(Context.History.HistoryDescription.AddFiles);

                    try
                    {
                        List<IFile> filesToInitialise = new List<IFile>();
                        // Sorting puts dropped items in alphanumeric order regardless of how the
                        // user selected them; folder contents come in name order from FolderFiles.
                        paths = paths.OrderByAlphaNumeric(x => x).ToList();
                        bool firstFile = true;
                        bool loadFailed = false;
                        for (int i = 0; i < paths.Count && !loadFailed; i++)
                        {
                            if (Directory.Exists(paths[i]))
                            {
                                List<string> fileNames = FolderFiles.InNameOrder(paths[i]);

                                foreach (string name in fileNames)
                                {
                                    FileModel file = Path.GetExtension(name).ToLower().Equals(".pdf") ? new PDFFileModel(name) : new FileModel(name);
                                    try
                                    {
                                        // Pages are loaded on a thread-pool thread. On failure the
                                        // user is notified and false is returned, but files
                                        // inserted before it stay in the list, and the finally
                                        // still closes the step.
                                        await Task.Run(() =>
                                        {
                                            pdfInitialisationService.InitialisePages(file);
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        await Notifier.NotifyGenericErrors(translationSource, ex,
                                            translationSource.GetStringWithLiteralArguments("CouldNotLoadFile", file.FullFileName));
                                        loadFailed = true;
                                        break;
                                    }

                                    filesToInitialise.Add(file);
                                    file.IsSelected = true;
                                    // Each file goes right after the previous one, so order is
                                    // kept: dropping A and B onto the item at index 2 puts A at 3
                                    // and B at 4.
                                    index = InsertionIndex(vm.FilesContext.Files, after, index);
                                    InsertItem(vm.FilesContext.Files, file, index);

                                    after = file;

                                    // Every new file gets IsSelected, but only the first inserted
                                    // becomes SelectedFile.
                                    if (firstFile)
                                    {
                                        vm.FilesContext.SelectedFile = file;
                                        firstFile = false;
                                    }
                                }
                            }
                            else
                            {

                                // Same load, insert and select sequence as for folder contents,
                                // applied to a single dropped file.
                                FileModel file = Path.GetExtension(paths[i]).ToLower().Equals(".pdf") ? new PDFFileModel(paths[i]) : new FileModel(paths[i]);

                                try
                                {
                                    await Task.Run(() =>
                                    {
                                        pdfInitialisationService.InitialisePages(file);
                                    });
                                }
                                catch (Exception ex)
                                {
                                    await Notifier.NotifyGenericErrors(translationSource, ex,
                                        translationSource.GetStringWithLiteralArguments("CouldNotLoadFile", file.FullFileName));
                                    loadFailed = true;
                                    break;
                                }
                                filesToInitialise.Add(file);
                                file.IsSelected = true;
                                index = InsertionIndex(vm.FilesContext.Files, after, index);
                                InsertItem(vm.FilesContext.Files, file, index);

                                after = file;

                                if (firstFile)
                                {
                                    vm.FilesContext.SelectedFile = file;
                                    firstFile = false;
                                }
                            }
                        }

                        // Sent once, after all files are in the list and before their properties
                        // are read.
                        UiMessages.Send(new FilesAddedPayload(filesToInitialise.Select(f => f.FullFileName).ToList()), "FilesAdded");

                        // Properties are read one file at a time; a failure is reported and the
                        // loop continues with the next file, without removing anything.
                        foreach (var file in filesToInitialise)
                        {
                            try
                            {
                                await Task.Run(() => fileService.PopulatePropertiesAndSetPrintDefaultsAsync(file));
                            }
                            catch (Exception ex)
                            {
                                await Notifier.NotifyGenericErrors(translationSource, ex,
                                    translationSource.GetStringWithLiteralArguments("FileDetailsCouldNotBeRead", file.FullFileName));
                            }
                        }
                        if (loadFailed)
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        // The step may be null, in which case there is nothing to close.
                        if (step != null)
                        {
                            await step.DisposeAsync();
                        }
                    }
                }
                return true;
            }

            // For an internal drag, the dragged model must still be in the list, and Started must have
            // found its container.
            if (sourceContext is not T sourceModel)
                return false;

            int sourceIndex = vm.FilesContext.Files.IndexOf(sourceModel);
            if (sourceIndex < 0)
                return false;

            if (_draggedContainer is null)
                return false;

            // Set during validation as well as execution, so that Released knows an internal drag took
            // place and resets the drag state.
            _enableDrag = true;
            if (e.DragEffects == DragDropEffects.Copy)
            {
                // _targetIndex comes from Moved and stays -1 until the pointer has passed another row.
                // In that case no copy is made.
                if (bExecute & (_targetIndex >= 0))
                {
                    IPdfInitialisationService pdfInitialisationService = (_pdfInitialisationService ?? App.GetService<IPdfInitialisationService>())!;
                    var clone = new FileModel(sourceModel.FullFileName + "_copy");
                    int targetIndex = _targetIndex;

                    await Task.Run(() => pdfInitialisationService.InitialisePages(clone));
                    // The copy is placed directly after the target row.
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
                    // With no target row, the item is moved onto its own index, so it stays put and
                    // Released selects it.
                    _targetIndex = sourceIndex;
                    MoveItem(vm.FilesContext.Files, sourceIndex, _targetIndex);
                }
                return true;
            }
            else if (e.DragEffects == DragDropEffects.Link)
            {
                if (bExecute & (_targetIndex >= 0))
                {
                    SwapItem(vm.FilesContext.Files, sourceIndex, _targetIndex);
                }
                return true;
            }

            return false;
        }
        protected void InsertItem<T>(IList<T> items, T item, int index)
        {
            items.Insert(index, item);
        }
        /// <summary>
        /// When after is in the list, returns its position plus one; otherwise clamps index + 1
        /// into 0..Count. Example: after null and index -1 gives 0; five items and index 7 gives 5.
        /// </summary>
        private static int InsertionIndex<T>(IList<T> items, T? after, int index) where T : class
        {
            int fromAfter = after is null ? -1 : items.IndexOf(after);

            if (fromAfter < 0)
            {
                return Math.Clamp(index + 1, 0, items.Count);
            }

            return fromAfter + 1;
        }



        /// <summary>
        /// The synchronous interface members always refuse; Enter, Over and Drop below use the
        /// async overloads instead.
        /// </summary>
        bool IDropHandler.Validate(object sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
        {
            return false;
        }

        bool IDropHandler.Execute(object sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
        {
            return false;
        }

        /// <summary>
        /// Requires the sender to be the ListBox and the event source a control; anything else is
        /// refused.
        /// </summary>
        public async Task<bool> Validate(object sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
        {
            if (e.Source is Control && sender is ListBox listBox)
            {
                return await Validate<FileModel>(listBox, e, sourceContext!, targetContext!, bExecute: false);
            }
            return false;
        }

        /// <summary>
        /// Same checks as the async Validate, but inserts the files when they are acceptable.
        /// </summary>
        public async Task<bool> Execute(object sender, DragEventArgs e, object? sourceContext, object? targetContext, object? state)
        {
            if (e.Source is Control && sender is ListBox listBox)
            {
                return await Validate<FileModel>(listBox, e, sourceContext!, targetContext!, bExecute: true);
            }
            return false;
        }


        /// <summary>
        /// Being async void, exceptions cannot reach the caller, so they are caught here and turned
        /// into a refusal with a notification. Auto-scroll runs only when validation did not throw.
        /// </summary>
        public async void Over(object sender, DragEventArgs e, object? sourceContext, object? targetContext)
        {
            try
            {
                var ok = await Validate(sender, e, sourceContext, targetContext, state: null);
            if (!ok)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true; // cancel bubbling
            }
            else
            {
                // The allowed effects are added to those already on the event rather than
                // replacing them.
                e.DragEffects |= DragDropEffects.Move
                         | DragDropEffects.Copy
                         | DragDropEffects.Link;

                e.Handled = true;
            }

            Moved(sourceContext, e);
            AutoScroll(sender, e);
        }
        catch (Exception ex)
        {
            await RefuseAsync(e, ex);
        }
        }
            /// <summary>
            /// Scrolls the list's first inner ScrollViewer one line when the pointer is within
            /// _tolerance of its top or bottom edge. Example: height 300 and Y 290 exceeds 280, so
            /// it scrolls down. Because Over fires repeatedly, holding the pointer near an edge
            /// keeps scrolling.
            /// </summary>
            public void AutoScroll(object sender, DragEventArgs e)
        {
            // Monitor Scroll
            if (e.Source is Control target)
            {
                if (sender is ListBox listBox)
                {
                    var scrollViewer = listBox.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();

                    if (scrollViewer != null)
                    {
                        // Check if mouse is near the top or bottom of the ScrollViewer
                        var position = e.GetPosition(scrollViewer);
                        if (position.Y < _tolerance)
                        {
                            scrollViewer.LineUp();
                        }
                        else if (position.Y > scrollViewer.Bounds.Height - _tolerance)
                        {
                            scrollViewer.LineDown();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same acceptance logic as Over, without auto-scrolling.
        /// </summary>
        public async void Enter(object sender, DragEventArgs e, object? sourceContext, object? targetContext)
        {
            try
            {
                var ok = await Validate(sender, e, sourceContext, targetContext, state: null);
            if (!ok)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true; // cancel bubbling
                return;
            }

            e.DragEffects |= DragDropEffects.Move
                     | DragDropEffects.Copy
                     | DragDropEffects.Link;

            e.Handled = true;
        }
        catch (Exception ex)
        {
            await RefuseAsync(e, ex);
        }
        }



        /// <summary>
        /// Sets the drag effects from Validate, then uses Execute so the files are actually inserted.
        /// </summary>
        public async void Drop(object sender, DragEventArgs e, object? sourceContext, object? targetContext)
        {
            try
            {
                var ok = await Validate(sender, e, sourceContext, targetContext, state: null);
            if (!ok)
            {
                e.DragEffects = DragDropEffects.None;
                e.Handled = true; // cancel bubbling
                return;
            }

            e.DragEffects |= DragDropEffects.Move
                 | DragDropEffects.Copy
                 | DragDropEffects.Link;

            e.Handled = true;
            await Execute(sender, e, sourceContext, targetContext, state: null);
        }
        catch (Exception ex)
        {
            await RefuseAsync(e, ex);
        }
        }

        /// <summary>
        /// Marks the drag as refused and shows the error, resolving the translation source the same
        /// way Validate does.
        /// </summary>
        private async Task RefuseAsync(DragEventArgs e, Exception ex)
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;

            var ts = (_translationSource ?? App.GetService<TranslationSource>())!;
            // The ServiceException branch passes the exception typed as ServiceException, so
            // overload resolution sees that type.
            if (ex is ServiceException sx)
                await Notifier.NotifyGenericErrors(ts, sx);
            else
                await Notifier.NotifyGenericErrors(ts, ex);
        }

        /// <summary>
        /// Simply forwards to Cancel, which has no body.
        /// </summary>
        public void Leave(object sender, RoutedEventArgs e)
        {
            Cancel(sender, e);
        }

        public void Cancel(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Records the list, the press point and the pressed container when a drag begins. Only the
        /// first call captures a container, until Released clears it.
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
                        _draggedContainer.Classes.Add("dragging");
                    }

                    AddTransforms(listBox);
                }
            }

            if (_scrollViewer is null)
            {
                // The scroll viewer is looked up by its template part name. Its offset is recorded so
                // that Moved can make up for any scrolling during the drag.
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
                    // Selects the row where the item landed. A value of -1 clears the selection.
                    _listBox.SelectedIndex = _targetIndex;
                }

                if (_draggedContainer is not null)
                {
                    _draggedContainer.Classes.Remove("dragging");
                }

                // Resets all drag state so the next drag starts fresh.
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
                var container = itemsControl.ContainerFromIndex(i);
                if (container is not null)
                {
                    // Each realised container gets its own transform, so that Moved can shift rows
                    // without relayout. Containers without one are skipped in Moved.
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

        private void Moved(object? sender, DragEventArgs e)
        {
            if (_listBox?.Items is null || _draggedContainer?.RenderTransform is null || !_enableDrag ||
                !_offsetY.HasValue || !_initialOffsetY.HasValue || !_start.HasValue)
            {
                return;
            }
            var point = e.GetPosition(_listBox);
            // Scrolling moves the content under the pointer, so the scrolled distance is added back.
            // For example, pressed at Y 100, pointer now at 180, scrolled 40 down: the shift is 180 -
            // 100 + 40 = 120.
            var scrollOffset = _offsetY.Value - _initialOffsetY.Value;
            var offsetY = point.Y - _start.Value.Y + scrollOffset;
            ((TranslateTransform)_draggedContainer.RenderTransform).Y = offsetY;

            _draggedIndex = _listBox.IndexFromContainer(_draggedContainer);
            _targetIndex = -1;

            var draggedBounds = _draggedContainer.Bounds;

            var draggedStart = draggedBounds.Y;
            var draggedCenter = draggedBounds.Y + offsetY;
            var draggedEnd = draggedBounds.Y + offsetY + draggedBounds.Height;

            for (var i = 0; i < _listBox.Items.Count; i++)
            {
                // The dragged row itself and any containers that got no transform in AddTransforms are
                // ignored.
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
                // A row below the dragged one slides up by the dragged row's height once the dragged
                // row's bottom edge reaches that row's centre. Among such rows, the highest index
                // becomes the target.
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

                // A row above the dragged one slides down once the dragged row's shifted top reaches
                // that row's centre. Among such rows, the lowest index becomes the target.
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

        protected void MoveItem<T>(IList<T> items, int sourceIndex, int targetIndex)
        {
            if (sourceIndex < targetIndex)
            {
                // Removing the item first shifts later items up by one, so inserting at targetIndex
                // afterwards leaves the item at targetIndex. For example, moving index 1 to 3 in
                // A,B,C,D,E gives A,C,D,B,E.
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
        /// Exchanges two items in place. The rest of the list keeps its order and length.
        /// </summary>
        protected void SwapItem<T>(IList<T> items, int sourceIndex, int targetIndex)
        {
            var sourceItem = items[sourceIndex];
            var targetItem = items[targetIndex];
            items[targetIndex] = sourceItem;
            items[sourceIndex] = targetItem;
        }

        private readonly IFileService? _fileService;
        private readonly IPdfInitialisationService? _pdfInitialisationService;
        private readonly TranslationSource? _translationSource;
        /// <summary>
        /// Width of the edge band, in layout units, that triggers auto-scrolling in AutoScroll.
        /// </summary>
        private int _tolerance = 20;
    }


}
