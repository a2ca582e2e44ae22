/*
 * Holds one page's thumbnail image, along with its caption, accessible name, and whether the page
 * can move or be deleted. StartImageRender runs LoadThumbnailCommand, which renders the page off
 * the UI thread with the hidden objects captured at the start; the command's subscriber swaps the
 * result into Thumbnail and passes the old bitmap to BitmapRelease.Later. The model remembers
 * which hidden objects the image was drawn without, and whether a save touched it, so
 * DrawnOtherwiseNow can tell when a redraw is due. Reactive subscriptions raise the caption,
 * accessibility and action properties again when the index, foldout type, selection or page
 * collection changes. UnloadThumbnail and Dispose give up the image, and any image that arrives
 * afterwards is released instead of shown.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Utilities;
using rallezo.ViewModels.Pages;
using ReactiveUI;

namespace rallezo.ViewModels.Pagination;

public class PageThumbnailViewModel : ReactiveObject, IDisposable
{
    private readonly IPdfRenderingService _renderingService;
    private readonly ILogger<PageThumbnailViewModel> _logger;
    private readonly TranslationSource _translationSource;
    private readonly MissingFileNotifier _missingFileNotifier;

    /// <summary>Whether the image of the page has already been rendered.</summary>
    private bool _isBuilt;

    /// <summary>The hidden objects the page currently shown was (last) drawn without.</summary>
    private IReadOnlyCollection<Guid>? _drawnWithout;

    /// <summary>
    /// Whether what was drawn of the page may have changed since, by a save of its objects. Spent upon
    /// redrawing a page.
    /// </summary>
    private volatile bool _drawnBeforeSave;

    /// <summary>How many images of the page are being drawn at the moment, in any thread.</summary>
    private int _drawing;

    private IFile _fileModel;
    private PageModel _pageModel;
    private int _pageIndex;
    private bool _disposed;
    private bool _unloaded;
    /// <summary>
    /// Protected so derived models can read the current bitmap directly.
    /// </summary>
    protected Bitmap? _thumbnail;
    private readonly ObservableAsPropertyHelper<bool> _isLoading;

    private readonly IDisposable _captionRules;
    private readonly IDisposable _actionRules;

    public PageThumbnailViewModel(IPdfRenderingService renderingService, ILogger<PageThumbnailViewModel> logger,
        IFile fileModel, PageModelWithIndex pageModelWithIndex, TranslationSource translationSource,
        MissingFileNotifier missingFileNotifier)
    {
        _renderingService = renderingService;
        _logger = logger;
        _fileModel = fileModel;
        _pageModel = pageModelWithIndex.PageModel;
        _pageIndex = pageModelWithIndex.PageIndex;
        _translationSource = translationSource;
        _missingFileNotifier = missingFileNotifier;

        LoadThumbnailCommand = ReactiveCommand.CreateFromTask<Bitmap>(LoadThumbnailAsync);
        // Runs with each finished render. If the model was disposed or unloaded meanwhile, the new
        // bitmap is released instead of shown; otherwise the previous one is released, unless it
        // is the very object just set.
        LoadThumbnailCommand.Subscribe(
            thumbnail =>
            {
                if (_disposed || _unloaded)
                {
                    BitmapRelease.Later(thumbnail);
                    return;
                }

                var previous = Thumbnail;
                Thumbnail = thumbnail;
                if (!ReferenceEquals(previous, thumbnail)) BitmapRelease.Later(previous);
            });
        // The missing-file notifier gets the first chance at the error; only when it does not
        // handle it is the error logged and reported, preferring the inner exception.
        LoadThumbnailCommand.ThrownExceptions.Subscribe(async ex =>
        {
            if (await _missingFileNotifier.HandleAsync(FileModel, ex))
            {
                return;
            }

            _logger.LogError(ex, "An error occurred while loading a page.");
            await Notifier.NotifyGenericErrors(_translationSource, ex.InnerException ?? ex,
                _translationSource["ErrorLoadingPage"]);
        });
        LoadThumbnailCommand.IsExecuting.ToProperty(this, x => x.IsLoading, out _isLoading);
        // Skip(1) drops the value given on subscription, so ShowsLoading is raised only on real
        // changes.
        this.WhenAnyValue(x => x.IsLoading).Skip(1).Subscribe(_ => this.RaisePropertyChanged(nameof(ShowsLoading)));

        // Selection changes reach the accessible name; the caption reads only the index and
        // foldout type.
        _captionRules = this.WhenAnyValue(x => x.PageIndex, x => x.PageModel.IsSelected,
                x => x.PageModel.FoldOutPageType).Subscribe(_ =>
            {
                this.RaisePropertyChanged(nameof(AccessibleName));
                this.RaisePropertyChanged(nameof(Caption));
            });

        // PageIndex reflects the position of the page in the collection page models; update the rules
        // as soon as the page is added or removed from the collection instead of piecemeal binds.
        _actionRules = this.WhenAnyValue(x => x.PageIndex, x => x.PageModel.FoldOutPageType).Select(_ => Unit.Default)
            .Merge(Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                    h => ((ObservableCollection<PageModel>)fileModel.PageModels).CollectionChanged += h,
                    h => ((ObservableCollection<PageModel>)fileModel.PageModels).CollectionChanged -= h)
                .Select(_ => Unit.Default)).Subscribe(_ =>
            {
                // Raised on any collection change as well, because these properties read
                // FileModel.NumPages, which the index subscription does not watch.
                this.RaisePropertyChanged(nameof(CanMoveEarlier));
                this.RaisePropertyChanged(nameof(CanMoveLater));
                this.RaisePropertyChanged(nameof(CanDelete));
                this.RaisePropertyChanged(nameof(IsFoldout));
                this.RaisePropertyChanged(nameof(AccessibleName));
            });
    }

    /// <summary>
    /// The first page cannot move earlier.
    /// </summary>
    public bool CanMoveEarlier => PageIndex > 0;

    /// <summary>
    /// With 5 pages, index 4 gives 4 &lt; 4, false: the last page cannot move later.
    /// </summary>
    public bool CanMoveLater => PageIndex < FileModel.NumPages - 1;

    /// <summary>
    /// The last remaining page cannot be deleted.
    /// </summary>
    public bool CanDelete => FileModel.NumPages > 1;

    public bool IsFoldout => PageModel.FoldOutPageType != FoldOutPageType.None;

    /// <summary>
    /// The shown number is one-based. For example, index 2 on a left foldout reads "3 · " followed
    /// by the translated left-foldout text.
    /// </summary>
    public string Caption =>
        PageModel.FoldOutPageType switch
        {
            FoldOutPageType.Left => $"{PageIndex + 1} · {_translationSource["PageIsLeftFoldout"]}",
            FoldOutPageType.Right => $"{PageIndex + 1} · {_translationSource["PageIsRightFoldout"]}",
            _ => $"{PageIndex + 1}"
        };

    public string AccessibleName
    {
        get
        {
            // Parts are always in this order: the formatted page-of-count text, then selected,
            // then at most one foldout side. They are joined with commas.
            var parts = new List<string> { string.Format(_translationSource["PageNumberOfCount"], PageIndex + 1, FileModel.NumPages) };
            if (PageModel.IsSelected)
            {
                parts.Add(_translationSource["PageIsSelected"]);
            }
            if (PageModel.FoldOutPageType == FoldOutPageType.Left)
            {
                parts.Add(_translationSource["PageIsLeftFoldout"]);
            }
            else if (PageModel.FoldOutPageType == FoldOutPageType.Right)
            {
                parts.Add(_translationSource["PageIsRightFoldout"]);
            }
            return string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Renders the image of the page, making it visible: the entry point of <see cref="PageThumbnails"/>,
    /// called lazily as the page comes to the screen (and again as its images change).
    /// </summary>
    public void StartImageRender()
    {
        // IsBuilt is set before rendering, so from here ShowsLoading follows IsLoading alone.
        // Clearing _unloaded lets the result be shown. Errors reach ThrownExceptions, and the
        // empty handlers keep this subscription from throwing.
        IsBuilt = true;
        _unloaded = false;
        LoadThumbnailCommand.Execute().Subscribe(_ => { }, _ => { });
    }

    /// <summary>Whether the image of the page has been made.</summary>
    public bool IsBuilt
    {
        get => _isBuilt;
        private set
        {
            // Raises ShowsLoading only when the value really changes.
            if (_isBuilt != value)
            {
                this.RaiseAndSetIfChanged(ref _isBuilt, value);
                this.RaisePropertyChanged(nameof(ShowsLoading));
            }
        }
    }

    /// <summary>
    /// True while the image of the page is on its way: until it is first built, and from then on while
    /// the page is being redrawn.
    /// </summary>
    public bool ShowsLoading => !IsBuilt || IsLoading;

    public ReactiveCommand<Unit, Bitmap?> LoadThumbnailCommand { get; }

    private async Task<Bitmap?> LoadThumbnailAsync()
    {
        // The hidden objects asked of the page now, captured (and remembered) before rendering starts,
        // not read again after.
        var hiddenObjectIds = HiddenObjectIds;
        // Recorded before rendering. A save during the render sees the counter above zero and sets
        // _drawnBeforeSave again after it was cleared here.
        _drawnWithout = hiddenObjectIds;
        _drawnBeforeSave = false;
        Interlocked.Increment(ref _drawing);
        try
        {
            // Rendering is blocking work; it must not run on the UI thread, or a page appearing on
            // screen stalls everything for the time it takes to render it.
            await using var bitmapStream = await Task.Run(() => _renderingService.GetRenderedPage(FileModel, PageIndex, hiddenObjectIds: hiddenObjectIds)).ConfigureAwait(false);
            // A null stream gives a null bitmap, which the subscriber sets as Thumbnail and
            // releases the previous one. Because of ConfigureAwait(false), the bitmap is built on
            // whatever thread the render finished on.
            return bitmapStream == null ? null : new Bitmap(bitmapStream);
        }
        finally
        {
            // Decremented even when rendering fails, so a failed render never makes
            // NoteObjectsSaved treat the page as being drawn.
            Interlocked.Decrement(ref _drawing);
        }
    }

    /// <summary>
    /// Null here, so a base model always renders with no hidden objects.
    /// </summary>
    protected virtual IReadOnlyCollection<Guid>? HiddenObjectIds => null;

    /// <summary>True if what was drawn apparently does not match what would now be drawn.</summary>
    public bool DrawnOtherwiseNow => _drawnBeforeSave || !PageDrawnFrom.SameObjectIds(_drawnWithout, HiddenObjectIds);

    /// <summary>
    /// File objects having been saved: if no image is being drawn and the page was drawn without the
    /// objects hidden during the save, it is taken as drawn without those hidden now; otherwise it is
    /// marked to be drawn again.
    /// </summary>
    public void NoteObjectsSaved(IReadOnlyCollection<Guid> hiddenBefore)
    {
        // Suppose the image was drawn without {A}, the save hid {A}, and nothing is rendering: the
        // image counts as drawn without the current hidden set and is not redrawn. If it had been
        // drawn without nothing, or a render was running, the page is flagged for a redraw.
        if (Volatile.Read(ref _drawing) == 0 && PageDrawnFrom.SameObjectIds(_drawnWithout, hiddenBefore))
            _drawnWithout = HiddenObjectIds;
        else
            _drawnBeforeSave = true;
    }

    /// <summary>
    /// Reloads what lies over the image, if the image is <i>not</i> drawn again: a page coming back to
    /// the screen.
    /// </summary>
    public virtual void ReloadOverlays()
    {
    }

    public IFile FileModel => _fileModel;

    public PageModel PageModel => _pageModel;

    public int PageIndex
    {
        get => _pageIndex;
        // A change raises the caption, accessibility and action properties through the
        // subscriptions set up in the constructor.
        set => this.RaiseAndSetIfChanged(ref _pageIndex, value);
    }

    public Bitmap? Thumbnail
    {
        get => _thumbnail;
        set => this.RaiseAndSetIfChanged(ref _thumbnail, value);
    }

    public virtual void Dispose()
    {
        // Subscriptions are dropped first, then the image and any later arrivals are given up for
        // good.
        _actionRules.Dispose();
        _captionRules.Dispose();
        ReleaseThumbnail();
    }

    /// <summary>
    /// Lets go of the image of the page for good, and of any image still arriving.
    /// </summary>
    protected void ReleaseThumbnail()
    {
        // From here on, every rendered bitmap is released on arrival; nothing clears this flag.
        _disposed = true;
        LetGoOfThumbnail();
    }

    /// <summary>
    /// Lets go of the image of the page, to be taken again upon seeing it once more: a thumbnail
    /// leaving the strip gives back its unmanaged image.
    /// </summary>
    public void UnloadThumbnail()
    {
        // Unlike disposal, this is undone by the next StartImageRender.
        _unloaded = true;
        LetGoOfThumbnail();
    }

    private void LetGoOfThumbnail()
    {
        // Thumbnail is cleared before the bitmap is handed off, so views stop pointing at it
        // first.
        var thumbnail = Thumbnail;
        Thumbnail = null;
        BitmapRelease.Later(thumbnail);
    }

    /// <summary>
    /// Follows the command's IsExecuting: true from Execute until the render ends or fails.
    /// </summary>
    public bool IsLoading => _isLoading.Value;
}
