/*
 * Handles dragging PDF files, or folders of PDFs, onto a ListBox whose data context is a U holding
 * a file list. Enter, Over and Drop all route through the private Validate<T>. Enter and Over call
 * it in check-only mode to set the drag effects, and Over also auto-scrolls. Drop calls it in
 * execute mode, which loads pages off the UI thread, inserts each file after the previous one
 * starting below the item under the pointer, and records everything as one history step. Services
 * come from the constructor or, when null, from App.GetService at the moment they are needed.
 * Exceptions in the async void handlers are routed to RefuseAsync.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.DragAndDrop;
using rallezo.Infrastructure.Sorting;
using rallezo.Interactions;
using rallezo.Lang;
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
    public class FilesDropHandler<U> : IDropHandler
    where U : IContainsFiles
    {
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
                        for (int i = 0; i < paths.Count; i++)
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
                                        return false;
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
                                    return false;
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
        /// Uses Execute, so the files are actually inserted before the drag effects are set.
        /// </summary>
        public async void Drop(object sender, DragEventArgs e, object? sourceContext, object? targetContext)
        {
            try
            {
                var ok = await Execute(sender, e, sourceContext, targetContext, state: null);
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

        private readonly IFileService? _fileService;
        private readonly IPdfInitialisationService? _pdfInitialisationService;
        private readonly TranslationSource? _translationSource;
        /// <summary>
        /// Width of the edge band, in layout units, that triggers auto-scrolling in AutoScroll.
        /// </summary>
        private int _tolerance = 20;
    }


}
