/*
 * Keeps the editor's shown page in step with the selected PDF file and page while the view is
 * active, and releases it when the view goes away or its file leaves the file list. OnActivated
 * sets up the subscriptions. Each one is disposed with the activation, and _isShown records
 * whether the view is currently visible, and the page it tracks refreshes which canvas objects show
 * and their file texts. Small adapters take Unit, tuples or ignored arguments so
 * they can plug directly into observables and commands. The placing, cut and freeform helpers pass
 * fixed tools or flags into shared methods. Duplication goes through the same JSON paste path as
 * the clipboard.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using DynamicData;
using FluentAvalonia.UI.Controls;
using GridExtra.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Projektanker.Icons.Avalonia.FontAwesome;
using rallezo.Context;
using rallezo.Context.Canvas;
using rallezo.Context.History;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.ViewModels.Pages;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Editor.SavedObjects;
using static rallezo.Services.Editor.SavedObjects.SavedCanvasObjects;
using SkiaSharp;
using rallezo.Services.FileNaming.Models;
using rallezo.Utilities;
using rallezo.Services.Export;
using Path = System.IO.Path;
using rallezo.Domain.Entities;
using Avalonia.Media;
using ReactiveUI;
using rallezo.Services.FileNaming;
using System;
using System.Linq;
using System.Reactive;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.IO;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace rallezo.ViewModels.Editor;

public partial class EditorViewModel : ViewModelBase, IActivatableViewModel
{
    /// <summary>
    /// Position and size of a region, with its outline held as a list of point runs.
    /// </summary>
    public sealed record RegionState(double Left, double Top, double Width, double Height,
        IReadOnlyList<IReadOnlyList<LinePoint>> Outline);

    /// <summary>
    /// One instance is shared by every editor, and file-move notices are handed to it to run their
    /// handling.
    /// </summary>
    private static readonly AvaloniaUiThread EditorUiThread = new();

    /// <summary>
    /// Each canvas object holds its own copy of the canvas width, so a new width is copied to every
    /// object present now; objects added later are not touched here.
    /// </summary>
    private void ApplyCanvasWidth(double cw)
    {
        foreach (var canvasObject in CanvasContext.CanvasObjects)
        {
            canvasObject.CanvasWidth = cw;
        }
    }

    /// <summary>
    /// Height counterpart of ApplyCanvasWidth, applied the same way to every current canvas object.
    /// </summary>
    private void ApplyCanvasHeight(double ch)
    {
        foreach (var canvasObject in CanvasContext.CanvasObjects)
        {
            canvasObject.CanvasHeight = ch;
        }
    }

    /// <summary>
    /// Must be paired with RemoveFilesChangedHandler using the same delegate, otherwise the file
    /// list keeps the handler attached.
    /// </summary>
    private void AddFilesChangedHandler(NotifyCollectionChangedEventHandler handler) =>
        _filesContext.Files.CollectionChanged += handler;

    /// <summary>
    /// Detaches only a delegate that was attached before; a handler that was never added is simply
    /// not found.
    /// </summary>
    private void RemoveFilesChangedHandler(NotifyCollectionChangedEventHandler handler) =>
        _filesContext.Files.CollectionChanged -= handler;

    /// <summary>
    /// The page is let go when its file is not a FileModel or is no longer in the file list. Any
    /// other change, such as an added file, leaves the current page in place.
    /// </summary>
    private void OnFilesChanged(EventPattern<NotifyCollectionChangedEventArgs> a)
    {
        if (CurrentPage?.FileModel is { } currentFile
            && (currentFile is not FileModel o
                || !_filesContext.Files.Contains(o)))
        {
            LetGoOfKeptPage();
        }
    }

    /// <summary>
    /// Filter form of DrawsAhead, taking Unit so it can sit directly in an observable chain.
    /// </summary>
    private bool DrawsAheadNow(Unit _) => DrawsAhead;

    /// <summary>
    /// Waits for the shown pages to finish drawing. With no ShownPagesDrawing it emits one Unit
    /// immediately, so the chain never stalls.
    /// </summary>
    private IObservable<Unit> PageDrawnNotice(Unit _) =>
        ShownPagesDrawing?.Drawn ?? Observable.Return(Unit.Default);

    /// <summary>
    /// Unit-taking adapter so DrawAhead can be subscribed directly.
    /// </summary>
    private void DrawAheadOnNotice(Unit _) => DrawAhead();

    private void OnActivated(CompositeDisposable disposables)
    {
        _shownSinceSignIn = true;
        // True when a page is still current from an earlier activation.
        bool isShownAgain = CurrentPage is not null;
        if (isShownAgain && !IsKeptAsDrawnNow())
        {
            // Kept only as an image, so coming back drops the page for a
            // fresh one.
            LetGoOfPage();
            isShownAgain = false;
        }
        else if (_drawing is var (page, mode, serialDisposable))
        {
            // Still drawn into, coming back from away: stop drawing around
            // it, and start drawing whatever it still needs.
            page.IsDrawnAhead = false;
            // Assigning to the SerialDisposable disposes the drawing subscription it held before,
            // so only one drawing run is live at a time.
            serialDisposable.Disposable = ShownPagesDrawing?.Drawing();
        }

        // Seats the shown page whenever the selection or the shown page
        // changes. Showing reloads the image, so the shown image always
        // follows what is selected.
        this.WhenAnyValue(vm => vm._filesContext.SelectedFile,
                vm => vm._filesContext.PageIndex,
                vm => vm._filesContext.SelectedPage,
                vm => vm._filesContext.SelectedPage.Version,
                vm => vm.RecoveredObjectsVersion,
                vm => vm._filesContext.SelectedFile.IsSelected,
                vm => vm.PagesVersion)
            .Throttle(TimeSpan.FromMilliseconds(50))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Where(f => f.Property1 is not null
                && f.Property2 < f.Property1.NumPages
                && f.Property1 is PDFFileModel)
            .Subscribe(_ =>
            {
                // The throttle keeps only the last of a burst of changes. For example, file and
                // index changing together cause a single seating run.
                if (PageNow() is not var (pdfFile, pageIndex, pageModel, request, drawnFrom))
                {
                    return;
                }
                // The flag is read and then cleared before any early return, so a file whose
                // saved objects are still pending also consumes the first-emission skip.
                bool wasShownAgain = isShownAgain;
                isShownAgain = false;
                // While the file's saved object ids are still unread, the read starts without
                // being awaited and this emission draws nothing; its end bumps
                // RecoveredObjectsVersion, which seats the page again.
                if (IsAwaitingSavedObjects(pdfFile))
                {
                    _awaitingSavedObjectsOf = pdfFile;
                    IsAwaitingSavedObjectsRead = true;
                    ReadSavedObjectIdsAheadAsync(pdfFile);
                    return;
                }
                _awaitingSavedObjectsOf = null;
                IsAwaitingSavedObjectsRead = false;
                // A redundant draw is skipped only on the first emission after activation, when
                // the same source is already drawn or still drawing.
                if (wasShownAgain && (IsDrawnFrom(drawnFrom) || IsBeingDrawnFrom(drawnFrom)))
                {
                    return;
                }
                Draw(pdfFile, pageIndex, pageModel, request, drawnFrom);
            })
            .DisposeWith(disposables);

        // Set after the subscriptions above are in place. The disposable below clears it again
        // when the activation ends.
        _isShown = true;
        Disposable.Create(() =>
        {
            _isShown = false;
            // The page is kept while away only when KeepsPageWhileAway is set and
            // release-when-hidden is off.
            if (!KeepsPageWhileAway || _releaseWhenHidden)
            {
                LetGoOfPage();
            }
        }).DisposeWith(disposables);

        // WhenAnyObservable switches to the new page's IsExecuting whenever CurrentPage changes.
        // StartWith(false) lets CombineLatest emit before any load runs, and IsLoading is true
        // while either a load or a saved-objects read is pending.
        this.WhenAnyObservable(vm => vm.CurrentPage!.LoadImageCommand.IsExecuting)
            .StartWith(false)
            .CombineLatest(this.WhenAnyValue(vm => vm.IsAwaitingSavedObjectsRead), (isExecuting, isAwaiting) => isExecuting | isAwaiting)
            .Subscribe(isLoading => { IsLoading = isLoading; })
            .DisposeWith(disposables);

        SerialDisposable shownWatches = new SerialDisposable().DisposeWith(disposables);

        // Tracks the page being viewed, once there is a page to attend to.
        this.WhenAnyValue(vm => vm.CurrentPage,
                vm => vm.CanvasContext.CanvasObjects.Count,
                vm => vm._filesContext.SelectedFile.OverrideNumbering,
                vm => vm._filesContext.SelectedFile.PartNumberOverride,
                vm => vm._filesContext.SelectedFile.IsSelected)
            .Throttle(TimeSpan.FromMilliseconds(50))
            .Where(vm => vm.Property1?.FileModel is not null)
            .Select(f => new
            {
                PageNumber = f.Property1!.PageIndex + 1,
                NumPages = f.Property1.FileModel!.NumPages,
                FullFileName = f.Property1.FileModel.FullFileName
            })
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(async file =>
            {
                // Replacing the serial disposable drops the previous refresh's
                // subscriptions, so their closures over an older file stop changing
                // visibility.
                CompositeDisposable pageWatches = new();
                shownWatches.Disposable = pageWatches;
                // False only when ShowsTickedFilesOnly is on and the selected file is
                // missing or not ticked.
                bool showsSelectedFile = !ShowsTickedFilesOnly
                                         || _filesContext.SelectedFile is { IsSelected: true };
                if (!showsSelectedFile && CanvasContext.SelectedCanvasObject != null)
                {
                    SelectCanvasObject(null);
                }

                // Set when the tick filter hides the selected file even though at least
                // one object would be visible on its current page.
                HasObjectsHiddenByTick = !showsSelectedFile
                && file != null
                && CanvasContext.CanvasObjects.Any(o =>
                    CanvasVisibility.IsVisibleOn(o.FileScope, o.SpecifiedFullFileName, o.PagesToAddTo, o.SpecifiedPageRange,
                        file.FullFileName, file.PageNumber,
                        file.NumPages, true));

                foreach (ICanvasObject canvasObject in CanvasContext.CanvasObjects.ToList())
                {
                    bool isVisibleForFile = IsForFileShown(canvasObject, showsSelectedFile, file?.FullFileName);
                    ShowOnPage(canvasObject, showsSelectedFile,
                        file?.FullFileName, file?.PageNumber ?? 0, file?.NumPages ?? 0);
                    // WhenAnyValue emits the current value at once, so IsVisible is set
                    // immediately and again on every later PagesToAddTo change.
                    // Page-number objects keep what ShowOnPage set.
                    canvasObject.WhenAnyValue(co => co.PagesToAddTo).Where(_ => canvasObject is not PageNumbersCanvasObject)
                        .Subscribe(pagesToAddTo =>
                        {
                            canvasObject.IsVisible = isVisibleForFile
                                                     && pagesToAddTo.IsVisibleOnPage(canvasObject.SpecifiedPageRange, file?.PageNumber ?? 0, file?.NumPages ?? 0);
                        }).DisposeWith(pageWatches);

                    if (canvasObject is PartNumbersCanvasObject { IsDeskNumber: true } deskNumbers)
                    {
                        deskNumbers.ShowPreview();
                    }
                    else if (canvasObject is PartNumbersCanvasObject { } pnCanvasObject && _filesContext.SelectedFile != null)
                    {
                        // The part number comes from the file's list position unless
                        // overridden. For example, index 2 in a list of 5 files gives part
                        // 3 of 5. A file that is not in the list leaves the text
                        // unchanged.
                        int m = _filesContext.Files.IndexOf(_filesContext.SelectedFile);
                        if (m != -1)
                        {
                            int partNumber = _filesContext.SelectedFile.OverrideNumbering ? _filesContext.SelectedFile.PartNumberOverride : m + 1;
                            int totalNumParts = _filesContext.Files.Count;
                            pnCanvasObject.SetText(partNumber, totalNumParts, pnCanvasObject.FractionBarDisplayType, "");
                            // partNumber and totalNumParts are captured here, so style
                            // changes re-render with the same numbers and the newly chosen
                            // fraction bar type.
                            pnCanvasObject.WhenAnyValue(co => co.TotalStyle, co => co.FractionBarDisplayType)
                                .Subscribe(items =>
                                {
                                    pnCanvasObject.SetText(partNumber, totalNumParts, items.Property2, "");
                                }).DisposeWith(pageWatches);
                        }
                    }
                    if (canvasObject is PageNumbersCanvasObject pageNumbersCanvasObject && file != null && _filesContext.SelectedFile != null)
                    {
                        FileModel selectedFile = _filesContext.SelectedFile;
                        // Skip(1) ignores the current value, so foldouts are recomputed
                        // only when FoldoutPagesString is edited later.
                        selectedFile.WhenAnyValue(f => f.FoldoutPagesString).Skip(1).Subscribe(_ =>
                        {
                            pageNumbersCanvasObject.SetFoldouts(FoldoutLayout.GetFoldouts(selectedFile));
                        }).DisposeWith(pageWatches);
                    }

                    if (canvasObject is PartInstrumentsCanvasObject picoTxt && _filesContext.SelectedFile != null)
                    {
                        // Awaiting inside the loop means the remaining objects are handled
                        // only after this read completes. A null result falls back to the
                        // translated not-found text.
                        string? partInstrumentVal = await _fileService.GetPartInstrumentsFromFileAsync(_filesContext.SelectedFile);
                        if (pageWatches.IsDisposed)
                        {
                            return;
                        }
                        picoTxt.SetText(partInstrumentVal ?? _translationSource["PartInstrumentNotFound"]);
                    }
                    if (canvasObject is WorkDetailsCanvasObject wdCanvasObject)
                    {
                        // Work-detail text is set only when the selected file has details.
                        // The subscription re-reads SelectedFile each time TextTemplate
                        // changes.
                        if (_filesContext.SelectedFile?.WorkDetails is { })
                        {
                            wdCanvasObject.SetText(_filesContext.SelectedFile.WorkDetails);
                            wdCanvasObject.WhenAnyValue(wdco => wdco.TextTemplate).Subscribe(_ =>
                            {
                                wdCanvasObject.SetText(_filesContext.SelectedFile.WorkDetails);
                            }).DisposeWith(pageWatches);
                        }
                    }
                }
            })
            .DisposeWith(disposables);
    }

    /// <summary>
    /// Takes Unit so it can subscribe directly to a change signal.
    /// </summary>
    private void MarkUnsaved(Unit _)
    {
        HasUnsavedChanges = true;
    }

    /// <summary>
    /// Does nothing when no file is selected.
    /// </summary>
    private void RefreshSelectedPage(Unit _)
    {
        if (_filesContext.SelectedFile is { } file)
        {
            RefreshPageShown(file.FullFileName, false);
        }
    }

    /// <summary>
    /// Passes the tuple's two paths in order to OnFileMoved, running the handling through the
    /// shared EditorUiThread.
    /// </summary>
    private void OnFileMovedNotice((string, string) moved)
    {
        EditorUiThread.Run(() => OnFileMoved(moved.Item1, moved.Item2));
    }

    private ImmutableDictionary<string, IReadOnlySet<Guid>> GetRecoveredFromMoved() => _recoveredFromMoved;

    /// <summary>
    /// Replaces the whole immutable map at once and completes synchronously.
    /// </summary>
    private Task SetRecoveredFromMovedAsync(ImmutableDictionary<string, IReadOnlySet<Guid>> moved)
    {
        _recoveredFromMoved = moved;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Skip(1) drops the value WhenAnyValue emits on subscribing, so only later selection toggles
    /// call MarkUnsavedIfDrawnInto. The caller owns the returned subscription.
    /// </summary>
    private IDisposable WatchFileSelection(FileModel file) =>
        file.WhenAnyValue(f => f.IsSelected)
            .Skip(1)
            .Subscribe(_ => MarkUnsavedIfDrawnInto(file));

    /// <summary>
    /// Each of these wrappers binds one PlacingTool to TogglePlacingAsync, keeping the template
    /// flag as given.
    /// </summary>
    private Task ToggleTextPlacingAsync(bool isInPageTemplate) =>
        TogglePlacingAsync(PlacingTool.Text, isInPageTemplate);

    private Task ToggleRectanglePlacingAsync(bool isInPageTemplate) =>
        TogglePlacingAsync(PlacingTool.Rectangle, isInPageTemplate);

    private Task ToggleOvalPlacingAsync(bool isInPageTemplate) =>
        TogglePlacingAsync(PlacingTool.Oval, isInPageTemplate);

    private Task ToggleCirclePlacingAsync(bool isInPageTemplate) =>
        TogglePlacingAsync(PlacingTool.Circle, isInPageTemplate);

    private Task ToggleLinePlacingAsync(bool isInPageTemplate) =>
        TogglePlacingAsync(PlacingTool.Line, isInPageTemplate);

    private Task ToggleArrowPlacingAsync(bool isInPageTemplate) =>
        TogglePlacingAsync(PlacingTool.Arrow, isInPageTemplate);

    private Task ToggleCutPlacingAsync(bool isInPageTemplate) =>
        TogglePlacingAsync(PlacingTool.Cut, isInPageTemplate);

    private Task ToggleExcerptPlacingAsync(bool isInPageTemplate) =>
        TogglePlacingAsync(PlacingTool.Excerpt, isInPageTemplate);

    /// <summary>
    /// Unpacks the request tuple into the cut object and the end to move.
    /// </summary>
    private void OnMovingCutEndRequested((MarkedRangeCanvasObject, LineEnd) request)
    {
        ToggleMovingCutEnd(request.Item1, request.Item2);
    }

    /// <summary>
    /// The changed value is ignored; the pending cut start is simply shown again.
    /// </summary>
    private void OnPendingCutChanged(int _)
    {
        ShowPendingCutStart();
    }

    /// <summary>
    /// True while a cut start is pending or a cut end is being moved. The file argument is not
    /// used.
    /// </summary>
    private bool HasCutInProgress(FileModel _) => _pendingCut.HasValue || _movingCut is not null;

    /// <summary>
    /// Cancels placing whatever file is passed.
    /// </summary>
    private void CancelPlacingFor(FileModel _)
    {
        CancelPlacing();
    }

    /// <summary>
    /// Differs from the alternate form only by passing false as the first flag.
    /// </summary>
    private void StartFreeformLineDrawingDefault(bool isInPageTemplate)
    {
        StartFreeformLineDrawing(false, isInPageTemplate);
    }

    /// <summary>
    /// Same as the default form but passes true as the first flag.
    /// </summary>
    private void StartFreeformLineDrawingAlternate(bool isInPageTemplate)
    {
        StartFreeformLineDrawing(true, isInPageTemplate);
    }

    /// <summary>
    /// Returns false and changes nothing unless selecting with an object and a file selected.
    /// Otherwise the object is serialized as a Copy payload at the current canvas size and pasted
    /// back onto the current page of the same file. True means the paste ran, not that it added an
    /// object.
    /// </summary>
    public async Task<bool> DuplicateSelectedObjectAsync()
    {
        if (SelectionMode != SelectionMode.ObjectSelect
            || CanvasContext.SelectedCanvasObject is not { } original
            || _filesContext.SelectedFile is not { } file)
        {
            return false;
        }
        ClipboardPayload payload = new (original.ToModel(),
            CanvasWidth, CanvasHeight, ClipboardMethod.Copy);
        string payloadJson = System.Text.Json.JsonSerializer.Serialize(payload);
        await PasteObjectAsync(payloadJson, _filesContext.PageNumber,
            file.NumPages, file.FullFileName);
        return true;
    }

    /// <summary>
    /// Called by the canvas when a transform session begins on a canvas
    /// object (pointer down on a resize/move/etc.), or when a property
    /// change that maps to a catalogued action is about to be made.
    /// Suppresses any intermediate history captures that would otherwise
    /// fire PropertyChanged events during the gesture.
    /// </summary>
    public void BeginCanvasObjectTransform() => HistoryContext.BeginTransformSession();

    /// <summary>
    /// Whether edits to the selection are accepted <i>now</i>: not while an
    /// undo or redo is being restored.
    /// </summary>
    public bool CanEditNow => !HistoryContext.IsRestoring;

    /// <summary>
    /// Called by the canvas when the active transform session ends, i.e.
    /// the user releases the drag/resize. The accumulated net change is
    /// captured as a single history entry, with each object's earliest
    /// recorded "before" value paired with its current value.
    /// </summary>
    public void EndCanvasObjectTransform() => HistoryContext.EndTransformSession();
}
