/*
 * Keeps one thumbnail model per page, looked up by page reference and replaced only when the
 * page's version changes, and renders their images in small batches on the UI thread. For creates
 * or reuses a model and queues it; QueueBuilding starts one chain of BuildSome passes that empties
 * the queue within a count and time limit per pass. ShownAgain and NoteObjectsSaved work over the
 * current models: the first queues redraws and reloads overlays, the second passes save news to
 * each model. The dictionary, queue, flags and recorded file state are shared across threads and
 * guarded by one lock.
 */
using System.Diagnostics;
using System.Reactive.Linq;
using Avalonia.Threading;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Services.FileNaming.Models;
using rallezo.Utilities;
using rallezo.ViewModels.Pages;

namespace rallezo.ViewModels.Pagination;

/// <summary>
/// The page thumbnail models of one open document: one per page, kept for the document's whole
/// life, so that spreads survive being scrolled out of the virtualized strip and their images are paid
/// for only when they are shown.
/// </summary>
/// <remarks>
/// Each page's image is rendered by its model: when the page's <see cref="PageModel.Version"/>
/// changes, a new model replaces the old one, and the old one is kept aside as views may still show it.
/// <para>
/// The models are built <i>lazily</i>, on the UI thread, in batches of at most eight milliseconds.
/// </para>
/// </remarks>
public sealed partial class PageThumbnails : IDisposable
{
    /// <summary>How long building pages may take before yielding to anything else to do.</summary>
    public static readonly TimeSpan BuildingBudget = TimeSpan.FromMilliseconds(8);

    /// <summary>Never more at once, however much there is time: each page's image is rendered of its own accord.</summary>
    public const int MostBuiltAtOnce = 6;

    /// <summary>Nothing: the pages of a document with none.</summary>
    public static readonly IObservable<IChangeSet<PageThumbnailViewModelWithOverlays>>
        NoPages = Observable.Return(DynamicData.ChangeSet<PageThumbnailViewModelWithOverlays>.Empty);

    /// <summary>
    /// Used only by For to create each page model, together with the file and page it is given.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Guards the dictionary, both queues, the building and disposed flags, and the recorded file
    /// name and write time.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>The current model of each model's page, with the version of it.</summary>
    private readonly Dictionary<PageModel, (int Version, PageThumbnailViewModelWithOverlays ViewModel)> _byPage = new(
        ReferenceEqualityComparer.Instance);

    /// <summary>Models having since been replaced: some views may still be showing these.</summary>
    private readonly List<PageThumbnailViewModelWithOverlays> _replaced = new();

    /// <summary>The models waiting their turn to be built, in order.</summary>
    private readonly Queue<PageThumbnailViewModelWithOverlays> _toBuild = new();
    /// <summary>
    /// Holds the same models as the queue, so Enqueue can test membership quickly; a model leaves
    /// it once dequeued and may then be queued again.
    /// </summary>
    private readonly HashSet<PageThumbnailViewModelWithOverlays> _queued = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// True from the moment a build chain is scheduled until a pass finds nothing left or sees
    /// disposal, so only one chain runs at a time.
    /// </summary>
    private bool _building;
    private bool _disposed;

    /// <summary>
    /// The file (and when it was last written) that the images being shown are drawn from.
    /// </summary>
    private string? _drawnFile;

    /// <summary>
    /// Compared with the file's current write time by ShownAgain to tell whether the file changed
    /// on disk.
    /// </summary>
    private DateTime _drawnFileWritten;

    public PageThumbnails(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    /// <summary>
    /// Called with a piece of work to do after the next frame, so building pages is let stop between
    /// batches, and never starves what is shown.
    /// </summary>
    public Action<Action>? AfterNextFrame { get; set; }

    /// <summary>Raised (with how many pages were just built) after each batch of pages is built.</summary>
    public event EventHandler<int>? Built;

    /// <summary>
    /// Both callers hold the gate when they call this. The first hop goes through a Background
    /// post, and AfterNextFrame is read only then, so a hook set after queuing still applies.
    /// </summary>
    private void QueueBuilding()
    {
        if (_building) return;
        _building = true;
        Dispatcher.UIThread.Post(
            () =>
            {
                // With no frame hook, a second Background post stands in for waiting a frame.
                if (AfterNextFrame is { } wait) wait(BuildSome);
                else Dispatcher.UIThread.Post(BuildSome, DispatcherPriority.Background);
            },
            DispatcherPriority.Background);
    }

    private void BuildSome()
    {
        // The count and the stopwatch cover this pass only; each rescheduled pass starts again
        // from zero.
        var stopwatch = Stopwatch.StartNew();
        var built = 0;
        while (true)
        {
            PageThumbnailViewModelWithOverlays pageThumbnail;
            lock (_gate)
            {
                // Clearing the flag here, under the lock, lets the next For or ShownAgain start a
                // new chain.
                if (_disposed || _toBuild.Count == 0)
                {
                    _building = false;
                    break;
                }
                // If each start takes 3 ms, the check after three starts sees 9 ms and stops; at 1
                // ms each, six starts hit the count first. Later passes are posted directly and do
                // not wait for a frame, while the flag stays set.
                if (built >= MostBuiltAtOnce || stopwatch.Elapsed >= BuildingBudget)
                {
                    Dispatcher.UIThread.Post(BuildSome, DispatcherPriority.Background);
                    break;
                }

                pageThumbnail = _toBuild.Dequeue();
                // Removed from the waiting set now, so a later request can queue it again even
                // while its image is still rendering.
                _queued.Remove(pageThumbnail);
            }

            // Called outside the lock, so model code never runs while the gate is held.
            pageThumbnail.StartImageRender();
            built++;
        }

        // One notification for the batch, not one per page.
        if (built > 0) Built?.Invoke(this, built);
    }

    /// <summary>
    /// Queues a model to be built, unless it is already waiting.
    /// </summary>
    private void Enqueue(PageThumbnailViewModelWithOverlays thumbnail)
    {
        // A model already waiting keeps its place in the queue, and nothing is added twice.
        if (_queued.Add(thumbnail))
            _toBuild.Enqueue(thumbnail);
    }

    /// <summary>
    /// Records the file the images being shown are drawn from, and when it was last written.
    /// </summary>
    public void NoteWritten(IFile file)
    {
        // A null file is ignored. The write time is read from disk before the lock is taken.
        if (file is null) return;
        var written = PageDrawnFrom.WrittenAt(file.FullFileName);
        lock (_gate)
        {
            _drawnFile = file.FullFileName;
            _drawnFileWritten = written;
        }
    }

    /// <summary>
    /// Records that the file has been written back, and tells each page model that its objects were
    /// saved, so a page not drawn since they changed is drawn again.
    /// </summary>
    /// <param name="hiddenBefore">The objects hidden during the save.</param>
    public void NoteObjectsSaved(IFile file, IReadOnlyCollection<Guid> hiddenBefore)
    {
        NoteWritten(file);
        List<PageThumbnailViewModelWithOverlays> views;
        lock (_gate)
            views = _byPage.Values.Select(known => known.ViewModel).ToList();
        foreach (var view in views)
            view.NoteObjectsSaved(hiddenBefore);
    }

    /// <summary>
    /// Pages being shown once again after having not been shown: each built page is redrawn if the file
    /// it is drawn from has changed on the disk meanwhile, or if it was drawn otherwise than it would be
    /// now. That is read from the disk each time.
    /// </summary>
    public void ShownAgain(IFile file)
    {
        // Like NoteWritten, this reads the file's write time from disk before taking the lock.
        if (file is null) return;
        var written = PageDrawnFrom.WrittenAt(file.FullFileName);
        List<PageThumbnailViewModelWithOverlays> known;
        lock (_gate)
        {
            // This counts only when the same file name was recorded before. For example, if a
            // write time was noted and the disk now shows a later one, every built page is redrawn
            // and the new time is kept; if nothing was noted, the name is null and no disk change
            // is seen.
            var changedOnDisk = _drawnFile == file.FullFileName && written != _drawnFileWritten;
            if (changedOnDisk) _drawnFileWritten = written;
            // Pages never built are left out; they render for the first time through For.
            known = _byPage.Values.Select(k => k.ViewModel).Where(t => t.IsBuilt).ToList();
            foreach (var page in known.Where(t => changedOnDisk || t.DrawnOtherwiseNow))
                Enqueue(page);
            if (_toBuild.Count > 0)
                QueueBuilding();
        }

        // Every built page takes again what lies over its image, which may differ from what it was
        // when the page was drawn.
        foreach (var page in known) page.ReloadOverlays();
    }

    /// <summary>
    /// The model of a page: the same one as long as its version is unchanged, or a new one replacing
    /// the older one.
    /// </summary>
    public PageThumbnailViewModelWithOverlays For(IFile file, PageModel page, int index)
    {
        lock (_gate)
        {
            // Matched by reference to the page object, not by value.
            if (_byPage.TryGetValue(page, out var known))
            {
                if (known.Version == page.Version)
                    return known.ViewModel;
                // The old one may still be on screen.
                _replaced.Add(known.ViewModel);
            }

            // The index is used only here; a model reused at the same version keeps the one it was
            // created with.
            var fresh = ActivatorUtilities.CreateInstance<PageThumbnailViewModelWithOverlays>(
                _serviceProvider, file, new PageModelWithIndex(page, index));
            // Replaces the entry, so a later call at this version returns the fresh model.
            _byPage[page] = (page.Version, fresh);
            Enqueue(fresh);
            QueueBuilding();
            return fresh;
        }
    }

    /// <summary>
    /// Disposes every model that is not among <paramref name="shown"/>: those replaced by a newer
    /// version of their page, and those of pages the document no longer has. With nothing shown,
    /// all of them go.
    /// </summary>
    public void Release(IEnumerable<PageThumbnailViewModelWithOverlays> shown)
    {
        var kept = new HashSet<PageThumbnailViewModelWithOverlays>(shown, ReferenceEqualityComparer.Instance);
        var released = new List<PageThumbnailViewModelWithOverlays>();
        lock (_gate)
        {
            released.AddRange(_replaced.Where(thumbnail => !kept.Contains(thumbnail)));
            _replaced.RemoveAll(thumbnail => !kept.Contains(thumbnail));
            foreach (var (page, known) in _byPage.Where(entry => !kept.Contains(entry.Value.ViewModel)).ToList())
            {
                _byPage.Remove(page);
                released.Add(known.ViewModel);
            }
        }

        // Disposed outside the lock, like every other call into the models.
        foreach (var thumbnail in released)
            thumbnail.Dispose();
    }

    public void Dispose()
    {
        // Once set, the next BuildSome pass stops and clears the building flag instead of
        // rendering.
        lock (_gate)
            _disposed = true;
        Release(Array.Empty<PageThumbnailViewModelWithOverlays>());
    }
}
