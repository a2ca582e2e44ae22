/*
 * Runs a screen that renders the selected PDF page, keeps a crop box fitted to that page and runs
 * crop, rotate and deskew operations on the ticked files. Changes to the selected file, page,
 * version or tick state reach Draw in two ways: a throttled subscription made at each activation,
 * and, once the screen has been shown, a draw-ahead pipeline that runs while it is hidden.
 * _drawing and _drawn record which PageViewModel is rendering or has rendered, and from which
 * state, so that showing the screen again can reuse a kept page instead of drawing it again.
 * Commands pass through ExecuteExclusiveAsync, so only one operation runs at a time.
 * RunOnTickedFilesAsync then refreshes the affected pages, marks the crop box for a reset, and
 * waits for the next render signal or for one second.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Reactive.Disposables.Fluent;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DynamicData;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using rallezo.Context;
using rallezo.Context.Canvas;
using rallezo.Context.History;
using rallezo.Domain.Entities;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.CropAndRotate;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Progress.Models;
using rallezo.Utilities;
using ReactiveUI;

namespace rallezo.ViewModels;

using Editor;
using Pages;
using Services.Pdf;

public class CroppingViewModel : ContainsFilesTabViewModelBase, IContainsFiles, IActivatableViewModel
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ICropAndRotateService _cropAndRotateService;
    private readonly ICanvasThumbnailService _canvasThumbnailService;
    private readonly RulerPreferences _rulerPreferences;
    /// <summary>
    /// Scale used in every PageImageRequest this class builds, on screen and ahead of time, so
    /// PageDrawnFrom states from both paths can match.
    /// </summary>
    private const double _renderScale = 2d;
    /// <summary>
    /// Longest time WaitForImageRenderAsync waits for _pageLoaded before an operation finishes
    /// anyway.
    /// </summary>
    private static readonly TimeSpan _pageLoadedWait = TimeSpan.FromSeconds(1);
    public ViewModelActivator Activator { get; } = new();

    /// <summary>
    /// Canvas objects drawn over the current page. They are replaced on the UI thread by
    /// LoadOverlaysCoreAsync and cleared when a page is let go or drawn ahead, because they belong
    /// to the page that was shown.
    /// </summary>
    public ObservableCollection<ICanvasObject> OverlayCanvasObjects { get; } = new();

    /// <summary>
    /// Canvas object copy passed to the latest overlay load. Only that load may replace the
    /// overlays; it is cleared when the page is replaced or let go.
    /// </summary>
    private IReadOnlyList<ICanvasObject>? _overlaysLoading;

    /// <summary>
    /// Page model and its version, recorded by TriggerUpdate when an operation touched the shown
    /// page. TakeCropBoxReset consumes it so that a later render of that page, at that version or
    /// above, resets the crop box to the full page instead of clamping the old box.
    /// </summary>
    private (PageModel Page, int Version)? _cropBoxResetFor;

    private bool _isShown;
    public ShownPagesDrawing? ShownPagesDrawing { get; set; }
    /// <summary>
    /// Set at each activation and cleared by ReleaseKeptPage. With !_isShown it enables drawing
    /// ahead.
    /// </summary>
    private bool _shownSinceSignIn;
    /// <summary>
    /// Asks for the page to be released at the next deactivation, because releasing it while shown
    /// would empty the screen. Draw and LetGoOfPage clear it.
    /// </summary>
    private bool _releaseWhenHidden;

    /// <summary>
    /// Page whose image finished rendering and the state it came from. IsDrawnFrom compares against
    /// this.
    /// </summary>
    private (PageViewModel Page, PageDrawnFrom? DrawnFrom)? _drawn;
    /// <summary>
    /// Page still rendering, the state it renders from, and a hold on ShownPagesDrawing's drawing
    /// marker that is kept while the render runs on screen. EndDrawing clears it only for the same
    /// page.
    /// </summary>
    private (PageViewModel Page, PageDrawnFrom DrawnFrom, SerialDisposable Hold)? _drawing;

    /// <summary>
    /// True only after the screen has been shown since the last release and while it is hidden.
    /// </summary>
    private bool DrawsAhead => _shownSinceSignIn && !_isShown;

    private readonly IDisposable _filesChanged;
    private readonly IDisposable _drawAhead;

    /// <summary>
    /// Crop box saved at deactivation. Draw puts it back when a render finishes while the screen is
    /// hidden, so a page drawn ahead starts from the box the user left.
    /// </summary>
    private (double X, double Y, double Width, double Height)? _cropBoxAsLeft;

    private double _progressBarValue;
    private Progress<ProgressReportModel> _progress;
    private PageViewModel? _currentPage;
    private Domain.Entities.Pages _pagesType;
    private double _x;
    private double _y;
    private double _width;
    private double _height;
    private double _imageWidth;
    private double _imageHeight;
    /// <summary>
    /// 1 means 100 percent.
    /// </summary>
    private double _zoomPercentage = 1d;

    public CroppingViewModel(IFilesContext filesContext,
        ILogger<ContainsFilesTabViewModelBase> logger, IServiceProvider serviceProvider,
        ICropAndRotateService cropAndRotateService, ICanvasThumbnailService canvasThumbnailService,
        TranslationSource translationSource, RulerPreferences rulerPreferences,
        ProtectedFileGate protectedFileGate) : base(filesContext, logger, translationSource, protectedFileGate,
        "CropAndRotate", "CropAndRotateToolTip")
    {
        // Icon key the tab shows.
        _icon = "mdi-crop-rotate";
        _serviceProvider = serviceProvider;
        _cropAndRotateService = cropAndRotateService;
        _canvasThumbnailService = canvasThumbnailService;
        _rulerPreferences = rulerPreferences;

        // Releases the kept page when its file is no longer a FileModel in the files list. The
        // release is deferred until hide if the screen is shown.
        _filesChanged = Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                handler => FilesContext.Files.CollectionChanged += handler,
                handler => FilesContext.Files.CollectionChanged -= handler)
            .Subscribe(eventPattern =>
            {
                if (CurrentPage?.FileModel is { } file &&
                    (file is not FileModel fileModel ||
                     !FilesContext.Files.Contains(fileModel)))
                {
                    LetGoOfKeptPage();
                }
            });
        // While hidden, watches the same selection values as the shown path plus recovered canvas
        // object ids. After the throttle it waits for ShownPagesDrawing.Drawn, or goes on at once
        // if there is none, and Switch keeps only the latest change. DrawAhead checks the state
        // again because it can change during the wait.
        _drawAhead = Observable.Switch(this.WhenAnyValue(vm => vm.FilesContext.SelectedFile,
                vm => vm.FilesContext.PageIndex, vm => vm.FilesContext.SelectedPage,
                vm => vm.FilesContext.SelectedPage.Version, vm => vm.FilesContext.SelectedFile.IsSelected,
                vm => vm.FilesContext.CanvasContext.RecoveredObjectIds)
            .Where(_ => DrawsAhead)
            .Throttle(ShownPagesDrawing.DrawAheadAfter)
            .Select(_ => ShownPagesDrawing?.Drawn ?? Observable.Return(Unit.Default)))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => DrawAhead());

        // On each activation, tries to keep the page drawn or drawing while hidden, then
        // subscribes to selection changes and marks the screen shown.
        this.WhenActivated((Action<IDisposable> deactivation) =>
        {
            var disposables = new CompositeDisposable();
            deactivation(disposables);
            _shownSinceSignIn = true;
            
            // A page kept from earlier may be reused, but only for the first selection emission
            // after activation.
            var isShownAgain = CurrentPage is not null;
            if (isShownAgain && IsKeptAsDrawnNow())
            {
                // Still rendering from the current selection: it now renders on screen.
                // IsDrawnAhead is cleared and a drawing hold is taken, which the render's Finally
                // disposes.
                if (_drawing is { } drawing)
                {
                    drawing.Page.IsDrawnAhead = false;
                    drawing.Hold.Disposable = ShownPagesDrawing?
                        .Drawing();
                }
                else
                {
                    // Already rendered: any pending reset is dropped so the box stays as the user
                    // left it. Overlays are loaded now because Draw loads them only while shown.
                    _cropBoxResetFor = null;
                    LoadOverlays();
                }
            }
            else if (isShownAgain)
            {
                // The kept page no longer matches the selection, so it is released and the first
                // emission draws afresh.
                LetGoOfPage();
                isShownAgain = false;
            }

            // WhenAnyValue emits the current values on subscribe, so this also handles the first
            // page after activation. The filter passes only a PDF file with a selected page and an
            // index below NumPages.
            this.WhenAnyValue(vm => vm.FilesContext.SelectedFile,
                    vm => vm.FilesContext.PageIndex, vm => vm.FilesContext.SelectedPage,
                    vm => vm.FilesContext.SelectedPage.Version, vm => vm.FilesContext.SelectedFile.IsSelected)
                .Throttle(TimeSpan.FromMilliseconds(50))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Where(f => f.Property1 is not null && f.Property2 < f.Property1.NumPages &&
                            f.Property1 is PDFFileModel && f.Property3 is not null)
                .Subscribe(fileAndPage =>
                {
                    var (file, pageIndex, page, version, _) = fileAndPage;
                    var request = new PageImageRequest(_renderScale,
                        FilesContext.CanvasContext.HiddenObjectIdsFor(file));
                    var drawnFrom = PageDrawnFrom.Now(file, page, pageIndex, request);
                    
                    // isShownAgain belongs to this activation's closure, so only its first
                    // emission can skip drawing.
                    var wasShownAgain = isShownAgain;
                    isShownAgain = false;
                    if (wasShownAgain && IsDrawnFrom(drawnFrom))
                    {
                        // Same page drawn from the same state: nothing is drawn, but _pageLoaded
                        // is signalled so any waiting operation ends.
                        _pageLoaded.OnNext(Unit.Default);
                    }
                    else if (wasShownAgain && IsBeingDrawnFrom(drawnFrom))
                    {
                        // The matching render is still running, and its completion signals
                        // _pageLoaded.
                        return;
                    }
                    else
                    {
                        Draw(file, pageIndex, page, version, request, drawnFrom);
                    }
                })
                .DisposeWith(disposables);

            // The subscription's first emission is throttled by 50 ms, so Draw already sees the
            // screen as shown.
            _isShown = true;

            // On deactivation, saves the crop box for later renders, drops a pending reset, and
            // carries out a release asked for while shown.
            Disposable.Create(() =>
                {
                    _isShown = false;
                    _cropBoxAsLeft = (X, Y, Width, Height);
                    _cropBoxResetFor = null;
                    if (_releaseWhenHidden)
                    {
                        LetGoOfPage();
                    }
                })
                .DisposeWith(disposables);
        });

        // Progress<T> posts ProgressChanged to the SynchronizationContext captured here, and the
        // handler maps the percentage to ProgressBarValue.
        _progress = new Progress<ProgressReportModel>();
        Progress.ProgressChanged += OnProgressChanged;

        // Follows the current page's LoadImageCommand.IsExecuting, or false when there is no page.
        // Switch drops the previous page's stream, and the 50 ms throttle smooths brief flips.
        IsRendering = Observable.Switch(this.WhenAnyValue(vm => vm.CurrentPage)
            .Select(page => page?.LoadImageCommand.IsExecuting ?? Observable.Return(false)))
            .Throttle(TimeSpan.FromMilliseconds(50))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .DistinctUntilChanged();

        // Commands are enabled only while there are files, no page is rendering and no operation
        // runs.
        var allowedToExecute = FilesContext.HasFilesObservable
            .CombineLatest(IsRendering, _isOperationRunning,
                (hasFiles, isRendering, isOperationRunning) =>
                    hasFiles && !isRendering && !isOperationRunning)
            .DistinctUntilChanged();

        // Each command ignores its parameter and reports to the Progress property, so the progress
        // bar follows it.
        RotateAntiClockwiseCommand = ReactiveCommand
            .CreateFromTask<IProgress<ProgressReportModel>, Unit>(x =>
                ExecuteExclusiveAsync(() => RotateAntiClockwise(Progress)), allowedToExecute);

        RotateClockwiseCommand = ReactiveCommand
            .CreateFromTask<IProgress<ProgressReportModel>, Unit>(x =>
                ExecuteExclusiveAsync(() => RotateClockwise(Progress)), allowedToExecute);

        CounterRotateClockwiseCommand = ReactiveCommand
            .CreateFromTask<IProgress<ProgressReportModel>, Unit>(x =>
                ExecuteExclusiveAsync(() => CounterRotate(Progress, true)), allowedToExecute);

        CounterRotateAntiClockwiseCommand = ReactiveCommand
            .CreateFromTask<IProgress<ProgressReportModel>, Unit>(x =>
                ExecuteExclusiveAsync(() => CounterRotate(Progress, false)), allowedToExecute);

        CropCommand = ReactiveCommand
            .CreateFromTask<IProgress<ProgressReportModel>, Unit>(x =>
                ExecuteExclusiveAsync(() => Crop(Progress)), allowedToExecute);

        UnCropCommand = ReactiveCommand
            .CreateFromTask<IProgress<ProgressReportModel>, Unit>(x =>
                ExecuteExclusiveAsync(() => UnCrop(Progress)), allowedToExecute);

        DeskewCommand = ReactiveCommand
            .CreateFromTask<IProgress<ProgressReportModel>, Unit>(x =>
                ExecuteExclusiveAsync(() => Deskew(Progress)), allowedToExecute);

        // True while an operation runs or a page renders.
        IsExecuting = _isOperationRunning
            .CombineLatest(IsRendering, (isOperationRunning, isImageLoading) =>
                isOperationRunning || isImageLoading)
            .DistinctUntilChanged();

        ((IProgress<ProgressReportModel>)Progress).Report(new ProgressReportModel
        {
            ProgressMax = 100, ProgressIncrement = 100
        });
    }

    /// <summary>
    /// Starts false so the CombineLatest pipelines can emit before any command runs.
    /// </summary>
    private readonly BehaviorSubject<bool> _isOperationRunning = new(false);
    /// <summary>
    /// A single slot, which ExecuteExclusiveAsync takes without waiting.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Signalled when a render finishes, fails or is found already done. WaitForImageRenderAsync
    /// takes the next signal.
    /// </summary>
    private readonly Subject<Unit> _pageLoaded = new();

    /// <summary>Runs <see cref="RotateAntiClockwise"/> etc. one at a time. If one is already running then
    /// we ignore it.</summary>
    private async Task<Unit> ExecuteExclusiveAsync(Func<Task<Unit>> operation)
    {
        // WaitAsync(0) returns false at once if an operation holds the slot, so the new call ends
        // with Unit.Default without running.
        if (!await _operationGate.WaitAsync(0))
        {
            return Unit.Default;
        }

        _isOperationRunning.OnNext(true);
        try
        {
            return await operation();
        }
        finally
        {
            // The running flag drops before the slot is released, so the enabled state and the
            // gate move together.
            _isOperationRunning.OnNext(false);
            _operationGate.Release();
        }
    }

    private void DrawAhead()
    {
        // Skips when not drawing ahead, when there is no valid PDF page, or when the page is
        // already drawn or drawing from the same state.
        if (!DrawsAhead || PageNow() is not { } now ||
            IsDrawnFrom(now.DrawnFrom) || IsBeingDrawnFrom(now.DrawnFrom))
        {
            return;
        }

        OverlayCanvasObjects.Clear();
        Draw(now.PdfFile, now.Index, now.Page, now.Page.Version, now.Request, now.DrawnFrom);
    }
    
    private bool IsDrawnFrom(PageDrawnFrom? now)
    {
        // Needs the drawn page to still be CurrentPage, to have an image, and to match the state
        // by IsSameAs.
        return _drawn is { } drawn && ReferenceEquals(drawn.Page, CurrentPage) &&
               drawn.Page.Image is not null && drawn.DrawnFrom.IsSameAs(now);
    }

    private bool IsBeingDrawnFrom(PageDrawnFrom? now)
    {
        return _drawing is { } drawing && ReferenceEquals(drawing.Page, CurrentPage) &&
               drawing.DrawnFrom.IsSameAs(now);
    }

    /// <summary>
    /// Builds the same request as the shown path, so its PageDrawnFrom can match one made there.
    /// Returns null when the selection is not a PDF, has no selected page, or the index is out of
    /// range, for example index 3 of a 3 page file.
    /// </summary>
    private (PDFFileModel PdfFile, int Index, PageModel Page, PageImageRequest Request,
        PageDrawnFrom? DrawnFrom)? PageNow()
    {
        var index = FilesContext.PageIndex;
        if (FilesContext.SelectedFile is not PDFFileModel pdfFile || 
            index < 0 || index >= pdfFile.NumPages || FilesContext.SelectedPage is not { } page)
        {
            return null;
        }

        var request = new PageImageRequest(_renderScale,
            FilesContext.CanvasContext.HiddenObjectIdsFor(pdfFile));
        return (pdfFile, index, page, request, PageDrawnFrom.Now(pdfFile, page, index, request));
    }
    
    /// <summary>
    /// True when the current selection is already drawn or drawing into the kept page.
    /// </summary>
    private bool IsKeptAsDrawnNow()
    {
        if (PageNow() is not {} now)
        {
            return false;
        }

        return IsDrawnFrom(now.DrawnFrom) || IsBeingDrawnFrom(now.DrawnFrom);
    }

    /// <summary>
    /// Installs a new PageViewModel as CurrentPage, starts its render, and only at the end disposes
    /// the page it replaced.
    /// </summary>
    private void Draw(IFile fileModel, int pageIndex, PageModel pageModel, int version,
        PageImageRequest request, PageDrawnFrom drawnFrom)
    {
        var oldCurrentPage = CurrentPage;
        CurrentPage = null;

        var pageIndexed = new PageModelWithIndex(pageModel, pageIndex);
        var page = ActivatorUtilities.CreateInstance<PageViewModel>(_serviceProvider, fileModel, pageIndexed);
        CurrentPage = page;

        // A new draw replaces the page, so any pending release no longer applies.
        _releaseWhenHidden = false;
        _overlaysLoading = null;
        var hold = new SerialDisposable();
        // Renders started while hidden are marked as drawn ahead, while on-screen renders take a
        // drawing hold instead.
        page.IsDrawnAhead = !_isShown;
        if (_isShown)
        {
            hold.Disposable = ShownPagesDrawing?.Drawing();
        }
        _drawing = (page, drawnFrom, hold);

        // Finally disposes the hold whether the render completes or fails.
        page.LoadImageCommand
            .Execute(request)
            .Finally(hold.Dispose)
            .Subscribe(image =>
            {
                // Ends the drawing record first, so IsBeingDrawnFrom no longer matches this page.
                EndDrawing(page);
                var latest = CurrentPage;
                // While hidden, the reset decision is applied but the pending reset is kept rather
                // than consumed.
                var resetCropBoxSize = TakeCropBoxReset(page, version, latest, _isShown);
                if (!PageViewModel.IsToBeShown(image, page, latest))
                {
                    // A null image from a page that failed while drawn ahead is drawn again from
                    // the current state, when the screen is now shown and that page is still
                    // current.
                    if (image is null && page.FailedWhileDrawnAhead && _isShown && page == latest &&
                        PageNow() is { } repeat)
                    {
                        Draw(repeat.PdfFile, repeat.Index, repeat.Page, repeat.Page.Version, repeat.Request,
                            repeat.DrawnFrom);
                    }
                    else
                    {
                        _pageLoaded.OnNext(Unit.Default);
                    }
                    return;
                }

                // Records the finished page and its state for later reuse checks.
                _drawn = (page, drawnFrom);
                if (!_isShown && _cropBoxAsLeft is { } cropBoxAsLeft)
                {
                    (X, Y, Width, Height) = cropBoxAsLeft;
                }

                // The crop box is fitted to the page model's size, not to the bitmap's pixel size.
                var size = new Size(page.PageModel.Width, page.PageModel.Height);
                if (resetCropBoxSize)
                {
                    // For example, a 600 by 800 page gives the box 0, 0, 600, 800.
                    ResetCropBoxSize(size);
                }
                else
                {
                    SetCropBoxSize(size);
                }
                // Crop passes these values to the service with the box, so box and page size come
                // from the same render.
                ImageWidth = size.Width;
                ImageHeight = size.Height;

                // Pages drawn ahead get their overlays at activation instead.
                if (_isShown)
                {
                    LoadOverlays();
                }
                _pageLoaded.OnNext(Unit.Default);
            }, _ =>
            {
                // On failure the drawing record ends, a reset is consumed if shown, and waiters
                // are released.
                EndDrawing(page);
                TakeCropBoxReset(page, version, CurrentPage, _isShown);
                _pageLoaded.OnNext(Unit.Default);
            });

        oldCurrentPage?.Dispose();
    }

    private void EndDrawing(PageViewModel page)
    {
        // Only the same page is cleared, so a late result from a replaced page leaves a newer
        // draw's record alone.
        if (_drawing is { } drawing && ReferenceEquals(drawing.Page, page))
        {
            _drawing = null;
        }
    }

    /// <summary>
    /// Stops drawing ahead until the screen is shown again, and releases the page now or at the
    /// next hide.
    /// </summary>
    public void ReleaseKeptPage()
    {
        _shownSinceSignIn = false;
        LetGoOfKeptPage();
    }

    private void LetGoOfKeptPage()
    {
        if (_isShown)
        {
            _releaseWhenHidden = true;
        }
        else
        {
            LetGoOfPage();
        }
    }

    /// <summary>
    /// Drops the page, both render records and the overlays, and clears a pending release.
    /// </summary>
    private void LetGoOfPage()
    {
        CurrentPage?.Dispose();
        CurrentPage = null;
        _drawn = null;
        _drawing = null;
        _releaseWhenHidden = false;
        _overlaysLoading = null;
        OverlayCanvasObjects.Clear();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stops both subscriptions before releasing the page, so neither can start a new draw
            // afterwards.
            _filesChanged.Dispose();
            _drawAhead.Dispose();
            LetGoOfPage();
        }
        base.Dispose(disposing);
    }

    private void LoadOverlays()
    {
        // The canvas objects are copied before the background task starts, so later changes to the
        // list do not affect this load.
        var canvasObjects = new List<ICanvasObject>(FilesContext.CanvasContext.CanvasObjects);
        if (CurrentPage is not {FileModel: PDFFileModel pdfFile} page)
        {
            return;
        }
        // Nothing is shown if the page's file has left the list.
        var fileIndex = FilesContext.Files.IndexOf(pdfFile);
        if (fileIndex < 0)
        {
            return;
        }
        // Page numbers here count from 1: PageIndex 0 is passed as page 1 of NumPages.
        var ctx = new CanvasRenderContext(pdfFile, fileIndex, FilesContext.Files.Count, page.PageIndex + 1,
            pdfFile.NumPages, page.PageModel);
        // Runs in the background without being awaited. LoadOverlaysAsync logs any failure instead
        // of throwing.
        _overlaysLoading = canvasObjects;
        _ = Task.Run(() => LoadOverlaysAsync(canvasObjects, ctx));
    }

    private async Task LoadOverlaysAsync(IReadOnlyList<ICanvasObject> canvasObjects,
        CanvasRenderContext ctx)
    {
        try
        {
            await LoadOverlaysCoreAsync(canvasObjects, ctx);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Could not show the canvas objects over the page.");
        }
    }

    private async Task LoadOverlaysCoreAsync(IReadOnlyList<ICanvasObject> canvasObjects,
        CanvasRenderContext ctx)
    {
        var overlays = await _canvasThumbnailService.GetPageCanvasObjectsAsync(canvasObjects, ctx);
        // The result replaces the overlay list on the UI thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (!ReferenceEquals(canvasObjects, _overlaysLoading))
            {
                return;
            }
            OverlayCanvasObjects.Clear();
            OverlayCanvasObjects.AddRange(overlays);
        });
    }

    #region Progress

    public double ProgressBarValue
    {
        get => _progressBarValue;
        set => this.RaiseAndSetIfChanged(ref _progressBarValue, value);
    }

    public Progress<ProgressReportModel> Progress
    {
        get => _progress;
        set => this.RaiseAndSetIfChanged(ref _progress, value);
    }

    #endregion

    #region PageIndex and Pages types

    /// <summary>
    /// Asks the selected PDF to refresh the pages that PagesType, or the given override, picks at
    /// the current index. If the shown page is among them, its model and current version are
    /// recorded for a crop box reset.
    /// </summary>
    protected void TriggerUpdate(Domain.Entities.Pages? pagesType = null)
    {
        if (FilesContext.SelectedFile is not PDFFileModel file) return;

        var pageIndices = (pagesType ?? PagesType)
            .GetPageIndicesToProcess(file.NumPages, FilesContext.PageIndex)
            .ToList();
        FilesContext.SelectedFile.TriggerPageUpdates(pageIndices);
        if (pageIndices.Contains(FilesContext.PageIndex))
        {
            var pageModel = file.PageModels[FilesContext.PageIndex];
            _cropBoxResetFor = (pageModel, pageModel.Version);
        }
    }

    /// <summary>
    /// True only when a reset is pending for this exact page model, the render is for the current
    /// page, that model is still selected, and the rendered version is at least the recorded one.
    /// With a reset at version 4, a render of version 3 returns false and leaves it pending, and
    /// version 4 returns true. A pending reset for another model is dropped when take is true.
    /// </summary>
    private bool TakeCropBoxReset(PageViewModel page, int version, PageViewModel? current, bool take = true)
    {
        if (!(_cropBoxResetFor is {} resetFor && ReferenceEquals(page, current) && 
              ReferenceEquals(page.PageModel, FilesContext.SelectedPage)))
        {
            return false;
        }
        var forReset = ReferenceEquals(resetFor.Item1, page.PageModel);
        if (forReset && version < resetFor.Version)
        {
            return false;
        }
        if (take)
        {
            _cropBoxResetFor = null;
        }
        return forReset;
    }

    public PageViewModel? CurrentPage
    {
        get => _currentPage;
        set => this.RaiseAndSetIfChanged(ref _currentPage, value);
    }

    public Domain.Entities.Pages PagesType
    {
        get => _pagesType;
        set => this.RaiseAndSetIfChanged(ref _pagesType, value);
    }

    public RulerPreferences Rulers => _rulerPreferences;

    public double ZoomPercentage 
    {
        get => _zoomPercentage;
        set => this.RaiseAndSetIfChanged(ref _zoomPercentage, value);
    }
    
    #endregion
    
    #region Crop Box

    /// <summary>
    /// Makes the box cover the whole page.
    /// </summary>
    private void ResetCropBoxSize(Size size)
    {
        X = 0;
        Y = 0;
        Width = size.Width;
        Height = size.Height;
    }

    /// <summary>
    /// Keeps the box inside the page. On a 600 by 800 page, X 500 with Width 200 gives Width 100. X
    /// 700 gives X 0 and Width 600, and a Width of 0 becomes 600. The same steps apply vertically.
    /// </summary>
    private void SetCropBoxSize(Size size)
    {
        if (X > size.Width)
        {
            X = 0;
            Width = size.Width;
        }
        if (Width == 0)
        {
            Width = size.Width;
        }
        else
        {
            if (Width + X > size.Width)
            {
                Width = size.Width - X;
            }
        }
        if (Y > size.Height)
        {
            Y = 0;
            Height = size.Height;
        }
        if (Height == 0)
        {
            Height = size.Height;
        }
        else
        {
            if (Height + Y > size.Height)
            {
                Height = size.Height - Y;
            }
        }
    }

    public double X
    {
        get => _x;
        set => this.RaiseAndSetIfChanged(ref _x, value);
    }

    public double Y
    {
        get => _y;
        set => this.RaiseAndSetIfChanged(ref _y, value);
    }

    public double Width
    {
        get => _width;
        set => this.RaiseAndSetIfChanged(ref _width, value);
    }

    public double Height
    {
        get => _height;
        set => this.RaiseAndSetIfChanged(ref _height, value);
    }

    public double ImageWidth
    {
        get => _imageWidth;
        set => this.RaiseAndSetIfChanged(ref _imageWidth, value);
    }

    public double ImageHeight
    {
        get => _imageHeight;
        set => this.RaiseAndSetIfChanged(ref _imageHeight, value);
    }
    
    #endregion

    #region Activities

    /// <summary>
    /// Maximum is the number of ticked files and the increment starts at 0.
    /// </summary>
    private ProgressReportModel InitialiseReport()
    {
        return new ProgressReportModel
        {
            CurrentStage = "Initialising",
            ProgressMax = FilesContext.Files.Count(f => f.IsSelected),
            ProgressIncrement = 0
        };
    }

    /// <summary>
    /// 100 of 100, so the bar shows full.
    /// </summary>
    private static ProgressReportModel GetCompleteReport()
    {
        return new ProgressReportModel
        {
            ProgressMax = 100,
            ProgressIncrement = 100,
            CurrentStage = "Complete"
        };
    }
    
    private void OnProgressChanged(object? sender, ProgressReportModel e)
    {
        ProgressBarValue = e.ProgressPercentage;
    }

    #endregion
    
    #region Rotate

    public IObservable<bool> IsExecuting { get; }
    public IObservable<bool> IsRendering { get; }

    /// <summary>Signals whether one of the crop and rotate operations is running.</summary>
    public IObservable<bool> IsOperationRunning => _isOperationRunning;

    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> RotateAntiClockwiseCommand { get; set; }

    private async Task<Unit> RotateAntiClockwise(IProgress<ProgressReportModel> progress)
    {
        // Operations need ticked files, protected files prepared, and, in single page mode, the
        // page present in every ticked file.
        if (!await CheckHasSelectedFiles())
        {
            return Unit.Default;
        }
        
        if (!await PrepareProtectedFilesAsync(FilesContext.Files.Where(f => f.IsSelected)))
        {
            return Unit.Default;
        }

        if (PagesType == Domain.Entities.Pages.CurrentPage && !await CheckAllSelectedFilesHavePageNumber("Rotate"))
        {
            return Unit.Default;
        }
        // false selects the opposite direction to RotateClockwise, which passes true.
        await RunOnTickedFilesAsync(progress, HistoryDescription.RotatePages,
            () => _cropAndRotateService.Rotate(progress, FilesContext.Files, PagesType,
                FilesContext.PageIndex, false));

        return Unit.Default;
    }

    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> RotateClockwiseCommand { get; set; }

    private async Task<Unit> RotateClockwise(IProgress<ProgressReportModel> progress)
    {
        if (!await CheckHasSelectedFiles())
        {
            return Unit.Default;
        }
        
        if (!await PrepareProtectedFilesAsync(FilesContext.Files.Where(f => f.IsSelected)))
        {
            return Unit.Default;
        }

        if (PagesType == Domain.Entities.Pages.CurrentPage && !await CheckAllSelectedFilesHavePageNumber("Rotate"))
        {
            return Unit.Default;
        }
        await RunOnTickedFilesAsync(progress, HistoryDescription.RotatePages,
            () => _cropAndRotateService.Rotate(progress, FilesContext.Files, PagesType,
                FilesContext.PageIndex, true));

        return Unit.Default;
    }
    
    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> CounterRotateClockwiseCommand { get; set; }
    
    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> CounterRotateAntiClockwiseCommand { get; set; }

    /// <summary>
    /// Rotates odd pages one way and even pages the other, in two passes over the ticked files.
    /// There is no page number check because the passes cover all pages.
    /// </summary>
    private async Task<Unit> CounterRotate(IProgress<ProgressReportModel> progress, bool clockWise)
    {
        if (!await CheckHasSelectedFiles())
        {
            return Unit.Default;
        }
        
        if (!await PrepareProtectedFilesAsync(FilesContext.Files.Where(f => f.IsSelected)))
        {
            return Unit.Default;
        }

        await RunOnTickedFilesAsync(progress, HistoryDescription.RotatePages, async () =>
        {
            // Both passes share one scale. With 3 ticked files the maximum is 6, and the second
            // pass starts at 3.
            var progressMax = FilesContext.Files.Count(f => f.IsSelected) * 2;
            await _cropAndRotateService.Rotate(progress, FilesContext.Files, Domain.Entities.Pages.OddPages,
                FilesContext.PageIndex, clockWise, progressMax);
            await _cropAndRotateService.Rotate(progress, FilesContext.Files, Domain.Entities.Pages.EvenPages,
                FilesContext.PageIndex, !clockWise, progressMax, progressMax / 2);
        }, Domain.Entities.Pages.AllPages);

        return Unit.Default;
    }
    
    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> CropCommand { get; set; }

    private async Task<Unit> Crop(IProgress<ProgressReportModel> progress)
    {
        if (!await CheckHasSelectedFiles())
        {
            return Unit.Default;
        }
        
        if (!await PrepareProtectedFilesAsync(FilesContext.Files.Where(f => f.IsSelected)))
        {
            return Unit.Default;
        }

        if (PagesType == Domain.Entities.Pages.CurrentPage && !await CheckAllSelectedFilesHavePageNumber("Crop"))
        {
            return Unit.Default;
        }
        // The box and page size are copied before the await, so edits during the operation do not
        // change what is cropped.
        var cropBoxX = X; var cropBoxY = Y; var cropBoxWidth = Width; var cropBoxHeight = Height;
        var imageWidth = ImageWidth; var imageHeight = ImageHeight;
        await RunOnTickedFilesAsync(progress, HistoryDescription.CropPages,
            () => _cropAndRotateService.Crop(progress, FilesContext.Files, cropBoxX, cropBoxY, cropBoxWidth,
                cropBoxHeight, imageWidth, imageHeight, PagesType, FilesContext.PageIndex));
        
        return Unit.Default;
    }

    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> UnCropCommand { get; set; }

    private async Task<Unit> UnCrop(IProgress<ProgressReportModel> progress)
    {
        if (!await CheckHasSelectedFiles())
        {
            return Unit.Default;
        }
        
        if (!await PrepareProtectedFilesAsync(FilesContext.Files.Where(f => f.IsSelected)))
        {
            return Unit.Default;
        }

        if (PagesType == Domain.Entities.Pages.CurrentPage && !await CheckAllSelectedFilesHavePageNumber("Uncrop"))
        {
            return Unit.Default;
        }
        await RunOnTickedFilesAsync(progress, HistoryDescription.UncropPages,
            () => _cropAndRotateService.UnCrop(progress, FilesContext.Files, PagesType,
                FilesContext.PageIndex));
        
        return Unit.Default;
    }
    
    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> DeskewCommand { get; set; }

    private async Task<Unit> Deskew(IProgress<ProgressReportModel> progress)
    {
        if (!await CheckHasSelectedFiles())
        {
            return Unit.Default;
        }
        
        if (!await PrepareProtectedFilesAsync(FilesContext.Files.Where(f => f.IsSelected)))
        {
            return Unit.Default;
        }

        if (PagesType == Domain.Entities.Pages.CurrentPage && !await CheckAllSelectedFilesHavePageNumber("Deskew"))
        {
            return Unit.Default;
        }
        await RunOnTickedFilesAsync(progress, HistoryDescription.DeskewPages,
            () => _cropAndRotateService.Deskew(progress, FilesContext.Files, PagesType,
                FilesContext.PageIndex));
        
        return Unit.Default;
    }

    /// <summary>
    /// The shown file's last write time is read inside the step, just before the operation runs. If
    /// the step reports failure but the time has changed, the file counts as changed. The preview
    /// refreshes only when the shown file was ticked and is still selected, and the call then waits
    /// for a render or for one second.
    /// </summary>
    private async Task RunOnTickedFilesAsync(IProgress<ProgressReportModel> progress,
        HistoryDescription description, Func<Task> operation, Domain.Entities.Pages? pagesType = null)
    {
        var before = default(DateTime);
        var shown = FilesContext.SelectedFile;
        var isTicked = shown?.IsSelected ?? false;
        DateTime? lastWritten = null;
        var done = await ExecuteStepWithErrorHandling(description, () =>
        {
            lastWritten = LastWrittenOf(shown);
            return operation();
        });
        progress.Report(GetCompleteReport());
        await Task.Delay(10);
        if (isTicked && !done && lastWritten.HasValue)
        {
            before = lastWritten.Value;
            done = lastWritten != null && await Task.Run(() => LastWrittenOf(shown)) != before;
        }
        if (isTicked && done && ReferenceEquals(shown, FilesContext.SelectedFile))
        {
            TriggerUpdate(pagesType);
        }
        await WaitForImageRenderAsync();
    }
    
    private static DateTime LastWrittenOf(IFile? file)
    {
        try
        {
            // A null file or a failed read gives default(DateTime).
            return file is { } ? File.GetLastWriteTimeUtc(file.FullFileName) : default;
        }
        catch (Exception)
        {
            return default;
        }
    }

    private Task WaitForImageRenderAsync()
    {
        // Completes on the next _pageLoaded signal, or with a unit value after _pageLoadedWait.
        return _pageLoaded
            .Take(1)
            .Timeout(_pageLoadedWait, Observable.Return(Unit.Default))
            .ToTask();
    }
    
    /// <summary>
    /// Lists every ticked file whose page count is below PageNumber; for example, PageNumber 5
    /// lists a 4 page file. It shows them as bullets in an error dialog and returns false, or
    /// returns true when there are none.
    /// </summary>
    private async Task<bool> CheckAllSelectedFilesHavePageNumber(string action)
    {
        var pdfFilesWithoutPageNumber = FilesContext.Files
            .Where(f => f.IsSelected && FilesContext.PageNumber > f.NumPages)
            .Select(f => $"• {f.FileName}")
            .ToList();

        if (!pdfFilesWithoutPageNumber.Any())
        {
            return true;
        }

        var selectedFilesAsString = string.Join(Environment.NewLine,
            pdfFilesWithoutPageNumber);
        var content = _translationSource.GetString("AttemptedAction",
            action,
            FilesContext.PageNumber.ToString(),
            Environment.NewLine,
            selectedFilesAsString);
        var header = _translationSource.GetString("CannotActionPage", action,
            FilesContext.PageNumber.ToString());
        var parameters = ContentDialogParamsModel<string>.Error(_translationSource,
            content, header);

        await Interactions.Interactions.ShowContentDialog.Handle(parameters);
        
        return false;
    }

    #endregion
}
