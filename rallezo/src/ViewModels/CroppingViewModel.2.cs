/*
 * Drives a crop-and-rotate tab for PDF files: it follows the selected file and page, builds a
 * PageViewModel for that page, renders it, and fits a crop rectangle (X, Y, Width, Height) to the
 * page size. Each edit command checks the selected files, calls the crop-and-rotate service
 * through the base class's error handler, reports completion, asks the selected file to reload the
 * affected pages, and then waits for the preview to redraw. IsRendering follows the current page's
 * image loading and disables every command while a page loads. After an edit, the next render
 * resets the crop box to the whole page; plain navigation only clamps the existing box to the new
 * page.
 */
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using DynamicData;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using rallezo.Domain.Entities;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.CropAndRotate;
using rallezo.Services.FileNaming.Models;
using rallezo.Context;
using rallezo.Context.Canvas;
using rallezo.ViewModels.Pages;
using ReactiveUI;
using rallezo.ViewModels.Editor;
using rallezo.Services.Progress.Models;
using Avalonia.Media.Imaging;
using rallezo.Services.Pdf;

namespace rallezo.ViewModels;

/// <summary>
/// Exposes commands and crop-box values for the view. Page rendering and overlay loading only run
/// between activation and deactivation of the view.
/// </summary>
public class CroppingViewModel : ContainsFilesTabViewModelBase, IContainsFiles, IActivatableViewModel
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ICropAndRotateService _cropAndRotateService;
    private readonly ICanvasThumbnailService _canvasThumbnailService;
    /// <summary>
    /// Scale passed to the page's LoadImageCommand for every preview render.
    /// </summary>
    private const double _renderScale = 2.0;
    
    public ViewModelActivator Activator { get; } = new();
    /// <summary>
    /// Refilled on the UI thread by LoadOverlaysAsync after each page render, and cleared on
    /// deactivation.
    /// </summary>
    public ObservableCollection<ICanvasObject> OverlayCanvasObjects { get; } = new();

    public CroppingViewModel(
        IFilesContext filesContext,
        ILogger<ContainsFilesTabViewModelBase> logger,
        IServiceProvider serviceProvider,
        ICropAndRotateService cropAndRotateService,
        ICanvasThumbnailService canvasThumbnailService,
        TranslationSource translationSource) :
        base(filesContext, logger, translationSource, "CropAndRotate", "CropAndRotateToolTip")
    {
        _icon = "mdi-crop-rotate";
        _serviceProvider = serviceProvider;
        _cropAndRotateService = cropAndRotateService;
        _canvasThumbnailService = canvasThumbnailService;
        
        // The page-tracking subscriptions are set up in OnActivated, so they exist only while the
        // view is active and are disposed with it.
        this.WhenActivated(OnActivated);
        
        // Progress<T> raises ProgressChanged on the synchronization context that is current when
        // it is constructed. Each command below reports through this Progress property, not
        // through the value it is executed with.
        _progress = new Progress<ProgressReportModel>();
        
        Progress.ProgressChanged += OnProgressChanged;
        
        // Switch keeps only the IsExecuting stream of whichever page is current, and a null page
        // counts as not rendering. Throttle passes a value only once it has held for 50 ms, so
        // brief flickers between states are dropped.
        IsRendering = this
            .WhenAnyValue(vm => vm.CurrentPage)
            .Select(page => page?.LoadImageCommand.IsExecuting ?? Observable.Return(false))
            .Switch()
            .Throttle(TimeSpan.FromMilliseconds(50))
            .ObserveOn(RxApp.MainThreadScheduler)
            .DistinctUntilChanged();
        
        // Shared by all seven commands. A command is enabled only while files are loaded and no
        // page is rendering.
        var canExecute = FilesContext.HasFilesObservable
            .CombineLatest(IsRendering, (hasFiles, isRendering) => hasFiles && !isRendering)
            .DistinctUntilChanged();
        
        RotateAntiClockwiseCommand = ReactiveCommand.CreateFromTask<IProgress<ProgressReportModel>, Unit>(
            x => RotateAntiClockwise(Progress),
            canExecute);
        
        RotateClockwiseCommand = ReactiveCommand.CreateFromTask<IProgress<ProgressReportModel>, Unit>(
            x => RotateClockwise(Progress),
            canExecute);
        
        CounterRotateClockwiseCommand = ReactiveCommand.CreateFromTask<IProgress<ProgressReportModel>, Unit>(
            x => CounterRotate(Progress, true),
            canExecute);

        CounterRotateAntiClockwiseCommand = ReactiveCommand.CreateFromTask<IProgress<ProgressReportModel>, Unit>(
            x => CounterRotate(Progress, false),
            canExecute);
        
        CropCommand = ReactiveCommand.CreateFromTask<IProgress<ProgressReportModel>, Unit>(
            x => Crop(Progress),
            canExecute);
        
        UnCropCommand = ReactiveCommand.CreateFromTask<IProgress<ProgressReportModel>, Unit>(
            x => UnCrop(Progress),
            canExecute);
        
        DeskewCommand = ReactiveCommand.CreateFromTask<IProgress<ProgressReportModel>, Unit>(
            x => Deskew(Progress),
            canExecute);
        
        // Combines five of the commands with IsRendering. The two counter-rotate commands are not
        // part of it.
        IsExecuting = RotateAntiClockwiseCommand.IsExecuting
            .CombineLatest(RotateClockwiseCommand.IsExecuting,
                DeskewCommand.IsExecuting,
                CropCommand.IsExecuting,
                UnCropCommand.IsExecuting,
                IsRendering,
                (antiClock, clock, deskew, crop, uncrop, isImageLoading) => antiClock || clock || deskew || crop || uncrop || isImageLoading)
            .DistinctUntilChanged();
        
        // Posts the same max and increment that GetCompleteReport uses, so the bar starts in the
        // completed state.
        var report = new ProgressReportModel();
        report.ProgressMax = 100;
        report.ProgressIncrement = 100;
        ((IProgress<ProgressReportModel>)Progress).Report(report);
    }
    
    /// <summary>
    /// Run on the thread pool after each render. It returns early unless a PDF is selected and a
    /// page is shown. Example: PageIndex 0 in the third of five files gives idx 2, totalFiles 5 and
    /// filePosition 1.
    /// </summary>
    private async Task LoadOverlaysAsync()
    {
        if (FilesContext.SelectedFile is not PDFFileModel || CurrentPage is null) return;

        var idx = FilesContext.Files.IndexOf(FilesContext.SelectedFile);
        if (idx < 0) return;

        var totalFiles = FilesContext.Files.Count;
        var filePosition = FilesContext.PageIndex + 1;

        var context = new CanvasRenderContext(
            FilesContext.SelectedFile,
            idx,
            totalFiles,
            filePosition,
            FilesContext.SelectedFile.NumPages);

        var overlays =
            await _canvasThumbnailService.GetPageCanvasObjectsAsync(FilesContext.CanvasContext.CanvasObjects, context);

        // The collection is replaced on the UI thread, since this method runs off it.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            OverlayCanvasObjects.Clear();
            OverlayCanvasObjects.AddRange(overlays);
        });
    }
    
    /// <summary>
    /// Reloads only the selected file. The pages to reload come from the given type, or from
    /// PagesType when none is given, resolved against the file's page count and the current page
    /// index. Setting Reset makes the next finished render stretch the crop box over the whole,
    /// possibly resized, page.
    /// </summary>
    protected void TriggerUpdate(Domain.Entities.Pages? pagesType = null)
    {
        if (FilesContext.SelectedFile is not PDFFileModel pdfFile) return;

        var pages = pagesType ?? this.PagesType;

        var pagesToReload = pages.GetPageIndicesToProcess(pdfFile.NumPages, FilesContext.PageIndex);
        FilesContext.SelectedFile.TriggerPageUpdates(pagesToReload);
        _nextCropBoxUpdateMode = CropBoxUpdateMode.Reset;
    }
    
    /// <summary>
    /// Makes the crop box cover the full page, in page-model units.
    /// </summary>
    private void ResetCropBoxSize(Services.Pdf.Size size)
    {
        X = 0;
        Y = 0;
        Width = size.Width;
        Height = size.Height;
    }

    /// <summary>
    /// Keeps the user's box but pulls it inside the page. Example on a 600 x 800 page: X 500 with
    /// Width 200 gives Width 100; X 700 moves X to 0 and sets Width to 600. A zero Width or Height
    /// means the box is unset, and it is filled to the full page dimension.
    /// </summary>
    private void SetCropBoxSize(Services.Pdf.Size size)
    {
        if (X > size.Width)
        {
            X = 0;
            Width = size.Width;
        }

        if (Width == 0)
            Width = size.Width;
        else if (Width + X > size.Width)
            Width = size.Width - X;

        if (Y > size.Height)
        {
            Y = 0;
            Height = size.Height;
        }

        if (Height == 0)
            Height = size.Height;
        else if (Height + Y > size.Height)
            Height = size.Height - Y;
    }
    
    /// <summary>
    /// ProgressMax counts the selected files, with nothing done yet.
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
    
    private static ProgressReportModel GetCompleteReport()
    {
        return new ProgressReportModel
        {
            ProgressMax = 100,
            ProgressIncrement = 100,
            CurrentStage = "Complete"
        };
    }
    
    /// <summary>
    /// Mirrors each report's percentage into the bindable bar value.
    /// </summary>
    private void OnProgressChanged(object? sender, ProgressReportModel e)
    {
        ProgressBarValue = e.ProgressPercentage;
    }

    private double _progressBarValue;

    public double ProgressBarValue
    {
        get => _progressBarValue;
        set { this.RaiseAndSetIfChanged(ref _progressBarValue, value); }
    }

    private Progress<ProgressReportModel> _progress;

    public Progress<ProgressReportModel> Progress
    {
        get => _progress;
        set { this.RaiseAndSetIfChanged(ref _progress, value); }
    }

    private PageViewModel _currentPage;

    public PageViewModel CurrentPage
    {
        get => _currentPage;
        set { this.RaiseAndSetIfChanged(ref _currentPage, value); }
    }

    private Domain.Entities.Pages _pagesType;

    public Domain.Entities.Pages PagesType
    {
        get => _pagesType;
        set { this.RaiseAndSetIfChanged(ref _pagesType, value); }
    }

    private double _zoomPercentage = 1;

    public double ZoomPercentage
    {
        get => _zoomPercentage;
        set { this.RaiseAndSetIfChanged(ref _zoomPercentage, value); }
    }

    private double _x;

    public double X
    {
        get { return _x; }
        set { this.RaiseAndSetIfChanged(ref _x, value); }
    }

    private double _y;

    public double Y
    {
        get { return _y; }
        set { this.RaiseAndSetIfChanged(ref _y, value); }
    }

    private double _width;

    public double Width
    {
        get { return _width; }
        set { this.RaiseAndSetIfChanged(ref _width, value); }
    }

    private double _height;

    public double Height
    {
        get { return _height; }
        set { this.RaiseAndSetIfChanged(ref _height, value); }
    }

    private double _imageWidth;

    public double ImageWidth
    {
        get { return _imageWidth; }
        set { this.RaiseAndSetIfChanged(ref _imageWidth, value); }
    }

    private double _imageHeight;

    public double ImageHeight
    {
        get { return _imageHeight; }
        set { this.RaiseAndSetIfChanged(ref _imageHeight, value); }
    }
    
    /// <summary>
    /// Set clamps the existing box on the next render, and Reset replaces it with the full page.
    /// TriggerUpdate sets Reset, and each finished render sets Set again.
    /// </summary>
    private CropBoxUpdateMode _nextCropBoxUpdateMode = CropBoxUpdateMode.Set;

    #region Commands

    public IObservable<bool> IsExecuting { get; }
    
    public IObservable<bool> IsRendering { get; }

    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> RotateAntiClockwiseCommand { get; set; }

    /// <summary>
    /// Rotates the pages chosen by PagesType in every selected file. For a single chosen page,
    /// every selected file must contain that page number.
    /// </summary>
    private async Task<Unit> RotateAntiClockwise(IProgress<ProgressReportModel> progress)
    {
        if (!await CheckHasSelectedFiles()) return Unit.Default;
        if (PagesType == Domain.Entities.Pages.SelectedPage && !await CheckAllSelectedFilesHavePageNumber("Rotate"))
            return Unit.Default;

        await ExecuteFunctionWithErrorHandling(() =>
        {
            // False selects anticlockwise. The null and 0 leave the service to size the progress
            // range itself, starting from zero.
            return _cropAndRotateService.Rotate(progress,
                FilesContext.Files, PagesType,
                FilesContext.PageIndex, false, null, 0);
        });

        // A completion report is posted whether or not the service call succeeded.
        var report = GetCompleteReport();
        progress.Report(report);
        await Task.Delay(10);
        
        // Must run after the service call finishes so the reloaded pages reflect the edit;
        // WaitForImageRenderAsync then keeps the command executing until the preview has redrawn,
        // or for one second when no redraw is seen.
        TriggerUpdate();
        await WaitForImageRenderAsync();

        return Unit.Default;
    }

    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> RotateClockwiseCommand { get; set; }

    private async Task<Unit> RotateClockwise(IProgress<ProgressReportModel> progress)
    {
        if (!await CheckHasSelectedFiles()) return Unit.Default;
        if (PagesType == Domain.Entities.Pages.SelectedPage && !await CheckAllSelectedFilesHavePageNumber("Rotate"))
            return Unit.Default;

        await ExecuteFunctionWithErrorHandling(() =>
        {
            // True selects clockwise. The progress arguments are left at the service's defaults.
            return _cropAndRotateService.Rotate(progress, FilesContext.Files, PagesType,
                FilesContext.PageIndex, true);
        });

        var report = GetCompleteReport();
        progress.Report(report);
        await Task.Delay(10);
        
        TriggerUpdate();
        await WaitForImageRenderAsync();

        return Unit.Default;
    }

    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> CounterRotateClockwiseCommand { get; set; }
    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> CounterRotateAntiClockwiseCommand { get; set; }

    /// <summary>
    /// Turns odd and even pages in opposite directions, in two passes over the same files. Because
    /// neither pass uses SelectedPage, no page-number check is needed.
    /// </summary>
    private async Task<Unit> CounterRotate(IProgress<ProgressReportModel> progress, bool clockWise)
    {
        if (!await CheckHasSelectedFiles()) return Unit.Default;
        
        await ExecuteFunctionWithErrorHandling(async () =>
        {
            // Both passes share one progress range. Example: three selected files give a max of 6;
            // the odd pass starts at 0 and the even pass starts at 3.
            var progressMax = FilesContext.Files.Count(f => f.IsSelected) * 2;

            await _cropAndRotateService.Rotate(progress, FilesContext.Files, Domain.Entities.Pages.OddPages,
                FilesContext.PageIndex, clockWise, progressMax, 0);
            await _cropAndRotateService.Rotate(progress, FilesContext.Files, Domain.Entities.Pages.EvenPages,
                FilesContext.PageIndex, !clockWise, progressMax, progressMax / 2);
        });

        var report = GetCompleteReport();
        progress.Report(report);
        await Task.Delay(10);
        
        // Both parities change, so every page of the selected file is reloaded regardless of
        // PagesType.
        TriggerUpdate(Domain.Entities.Pages.AllPages);
        await WaitForImageRenderAsync();

        return Unit.Default;
    }

    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> CropCommand { get; set; }

    private async Task<Unit> Crop(IProgress<ProgressReportModel> progress)
    {
        if (!await CheckHasSelectedFiles()) return Unit.Default;
        if (PagesType == Domain.Entities.Pages.SelectedPage && !await CheckAllSelectedFilesHavePageNumber("Crop"))
            return Unit.Default;

        // The box and image size are copied before the await, so moving the box while the service
        // runs does not change what is cropped. The box is in the same units as ImageWidth and
        // ImageHeight, which are set from the page model's size.
        var cropBoxX = this.X;
        var cropBoxY = this.Y;
        var cropBoxWidth = this.Width;
        var cropBoxHeight = this.Height;
        var imageWidth = this.ImageWidth;
        var imageHeight = this.ImageHeight;
        
        await ExecuteFunctionWithErrorHandling(() =>
        {
            return _cropAndRotateService.Crop(progress, FilesContext.Files, cropBoxX, cropBoxY, cropBoxWidth, cropBoxHeight, imageWidth, imageHeight, PagesType, FilesContext.PageIndex);
        });

        var report = GetCompleteReport();
        progress.Report(report);
        await Task.Delay(10);
        
        TriggerUpdate();
        await WaitForImageRenderAsync();

        return Unit.Default;
    }
    
    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> UnCropCommand { get; set; }

    private async Task<Unit> UnCrop(IProgress<ProgressReportModel> progress)
    {
        if (!await CheckHasSelectedFiles()) return Unit.Default;
        if (PagesType == Domain.Entities.Pages.SelectedPage && !await CheckAllSelectedFilesHavePageNumber("Uncrop"))
            return Unit.Default;

        await ExecuteFunctionWithErrorHandling(() =>
        {
            // Passes no box; only the page choice and current index go to the service.
            return _cropAndRotateService.UnCrop(progress, FilesContext.Files, PagesType, FilesContext.PageIndex);
        });

        var report = GetCompleteReport();
        progress.Report(report);
        await Task.Delay(10);
        
        TriggerUpdate();
        await WaitForImageRenderAsync();

        return Unit.Default;
    }

    public ReactiveCommand<IProgress<ProgressReportModel>, Unit> DeskewCommand { get; set; }

    private async Task<Unit> Deskew(IProgress<ProgressReportModel> progress)
    {
        if (!await CheckHasSelectedFiles()) return Unit.Default;
        if (PagesType == Domain.Entities.Pages.SelectedPage && !await CheckAllSelectedFilesHavePageNumber("Deskew"))
            return Unit.Default;
        
        await ExecuteFunctionWithErrorHandling(() =>
        {
            // The service receives only the page choice and current index; no angle is supplied
            // from here.
            return _cropAndRotateService.Deskew(progress, FilesContext.Files, PagesType, FilesContext.PageIndex);
        });

        var report = GetCompleteReport();
        progress.Report(report);
        await Task.Delay(10);
        
        TriggerUpdate();
        await WaitForImageRenderAsync();

        return Unit.Default;
    }
    
    /// <summary>
    /// Completes after IsRendering goes true and then false again, so a caller waits for a render
    /// that starts after this call rather than returning on the idle value already present. When no
    /// such render is seen, for example when the edit left the viewed page alone, it completes after
    /// one second. Either way the subscription is then disposed.
    /// </summary>
    private async Task WaitForImageRenderAsync()
    {
        var tcs = new TaskCompletionSource<object>();

        bool seenTrue = false;

        // SingleAssignmentDisposable lets the callback dispose the subscription even if it fires
        // during Subscribe, before Disposable is assigned. In that case the subscription is
        // disposed as soon as it is assigned.
        var subscription = new SingleAssignmentDisposable();
        subscription.Disposable = IsRendering.Subscribe(isExec =>
        {
            if (isExec)
                seenTrue = true;
            else if (seenTrue)
            {
                tcs.TrySetResult(null);
                subscription.Dispose();
            }
        });

        // Disposing again after the timeout ends a subscription that never saw a full render. A
        // second dispose after success has no effect.
        await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(1)));
        subscription.Dispose();
    }
    
    /// <summary>
    /// A selected file fails when the current PageNumber is greater than its page count. Example:
    /// PageNumber 5 with a three-page file lists that file. One error dialog names every failing
    /// file, and the method returns false so the caller stops.
    /// </summary>
    private async Task<bool> CheckAllSelectedFilesHavePageNumber(string action)
    {
        var badFiles = FilesContext.Files
            .Where(f => f.IsSelected && FilesContext.PageNumber > f.NumPages)
            .Select(f => $"• {f.FileName}");

        if (!badFiles.Any())
            return true;

        var joined = string.Join(Environment.NewLine, badFiles);

        var contentDialogParamsModel = ContentDialogParamsModel<string>.Error(_translationSource,
            _translationSource.GetString("AttemptedAction", action, FilesContext.PageNumber.ToString(), Environment.NewLine, joined),
            _translationSource.GetString("CannotActionPage", action, FilesContext.PageNumber.ToString()));

        await Interactions.Interactions.ShowContentDialog.Handle(contentDialogParamsModel);

        return false;
    }
    #endregion
    
    /// <summary>
    /// A new Version on the selected page also triggers a rebuild, so edits to the same page index
    /// still refresh the preview. The filter drops PDF-less selections, out-of-range indices and a
    /// missing page.
    /// </summary>
    private void OnActivated(CompositeDisposable disposables)
    {
        this.WhenAnyValue(vm => vm.FilesContext.SelectedFile,
                vm => vm.FilesContext.PageIndex,
                vm => vm.FilesContext.SelectedPage,
                vm => vm.FilesContext.SelectedPage.Version)
            .Throttle(TimeSpan.FromMilliseconds(50))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Where(f => f.Item1 != null
                        && f.Item2 < (f.Item1?.NumPages ?? 0)
                        && f.Item1 is PDFFileModel
                        && f.Item3 != null)
            .Subscribe(fileAndPage =>
            {

                var old = CurrentPage;
                // Clearing first makes IsRendering's Switch drop the old page's loading stream
                // before the new page is attached.
                CurrentPage = null;

                var file = fileAndPage.Item1;
                var idx = fileAndPage.Item2;
                var pageWithIndex = new PageModelWithIndex(fileAndPage.Item3, idx);

                CurrentPage = ActivatorUtilities.CreateInstance<PageViewModel>(_serviceProvider, file, pageWithIndex);
                if (CurrentPage is null)
                {
                    old?.Dispose();
                    return;
                }

                var page = CurrentPage;
                // If another page replaced this one before its render finished, the result is
                // ignored, so a stale render cannot resize the crop box.
                page.LoadImageCommand.Execute(_renderScale).Subscribe(_ =>
                {
                    if (!ReferenceEquals(page, CurrentPage)) return;
                    var size = new Services.Pdf.Size(page.PageModel.Width, page.PageModel.Height);
                    if (_nextCropBoxUpdateMode == CropBoxUpdateMode.Reset)
                        ResetCropBoxSize(size);
                    else
                        SetCropBoxSize(size);
                    
                    _nextCropBoxUpdateMode = CropBoxUpdateMode.Set;
                    ImageWidth = size.Width;
                    ImageHeight = size.Height;
                    // Overlays load in the background after the image size is known. The task is
                    // not awaited.
                    _ = Task.Run(LoadOverlaysAsync);
                });

                // The previous page is disposed only after its successor exists and has started
                // loading.
                old?.Dispose();
            })
            .DisposeWith(disposables);
        
        // On deactivation the current page and its overlays are released, so the next activation
        // rebuilds them from the file context.
        Disposable
            .Create(() =>
            {
                CurrentPage?.Dispose();
                CurrentPage = null;
                OverlayCanvasObjects.Clear();
            })
            .DisposeWith(disposables);

    }
}
