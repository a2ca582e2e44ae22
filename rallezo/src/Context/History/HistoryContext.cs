/*
 * Keeps the undo and redo stacks and decides when edits become a step. Canvas object property
 * changes, print setting changes and tracked state changes each open a timed burst that folds a
 * run of changes into one step. BeginStep instead brackets a longer operation, and EndStepAsync
 * compares file moves, file versions, the file list, states, print settings, recovered objects and
 * the canvas memento from before and after it. Push adds a step, ends any other running burst,
 * clears the redo stack and trims the oldest steps. UndoAsync and RedoAsync swap the newest step
 * through a HistorySwap in a fixed order: non-canvas changes, then navigation, then canvas
 * changes. If a swap fails, the changes already swapped are swapped back and the steps touching
 * the affected files are forgotten.
 */
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Avalonia.Threading;
using DynamicData;
using DynamicData.Binding;
using rallezo.Context.Canvas;
using rallezo.Interactions;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Editor.SavedObjects;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.History;
using rallezo.Services.Helpers;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;

namespace rallezo.Context.History;

public class HistoryContext : ReactiveObject, IHistoryContext, IDisposable
{
    /// <summary>
    /// Quiet time that ends a canvas property burst or a print settings burst. Changes arriving 100
    /// ms apart all land in one step; a pause of 300 ms or more lets the next change start a new
    /// step.
    /// </summary>
    public static readonly TimeSpan PropertyEditBurstTimeout = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// Quiet time that ends a StateChanging burst. It is longer than the property timeout, so
    /// typing into one tracked key with short pauses still coalesces.
    /// </summary>
    public static readonly TimeSpan StateEditBurstTimeout = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Longest time EndStepAsync waits for open holds to reach zero. After that it closes the step
    /// anyway and drops the holds.
    /// </summary>
    public static readonly TimeSpan HoldTimeout = TimeSpan.FromSeconds(30);
    
    private readonly ICanvasContext _canvasContext;
    private readonly IFilesContext _filesContext;
    /// <summary>
    /// Newest step is at the end of each list. RestoreAsync applies from[^1] and appends it to the
    /// other list.
    /// </summary>
    private readonly List<HistoryStep> _undo = [];
    private readonly List<HistoryStep> _redo = [];
    /// <summary>
    /// One Changing subscription per tracked canvas object, keyed by the object so removal from the
    /// canvas can dispose it.
    /// </summary>
    private readonly Dictionary<ICanvasObject, IDisposable> _objectSubscriptions = [];
    private readonly Subject<Unit> _edited = new();
    private readonly Subject<Unit> _canvasRestored = new();
    private readonly Subject<(string, string)> _filesMoved = new();
    /// <summary>
    /// Count of open HoldStep holds on the running step. EndStepAsync waits until this reaches zero
    /// or less.
    /// </summary>
    private readonly BehaviorSubject<int> _holds = new(0);
    /// <summary>
    /// Bumped by DropHolds so that unhold calls from holds taken before the bump no longer change
    /// the count.
    /// </summary>
    private int _holdGeneration;

    /// <summary>
    /// States registered through Track. BeginStep hands the list to the scope so their before
    /// values can be compared when the step ends.
    /// </summary>
    private readonly List<IHistoryState> _states = [];
    /// <summary>
    /// Null until KeepFileVersionsIn. While it is null, BeginStep returns the inner scope and
    /// RecoverAsync returns the left-behind files unchanged.
    /// </summary>
    private HistoryFolder? _folder;
    /// <summary>
    /// The bracketed step being recorded. While it is set, IsBusy is true and the burst and
    /// snapshot paths record nothing.
    /// </summary>
    private HistoryStepScope? _open;
    private IDisposable? _printSettingsTracking;
    private IDisposable? _canvasObjectsTracking;
    /// <summary>
    /// Change of the current print settings burst. Push compares against it so the burst's own step
    /// does not end the burst.
    /// </summary>
    private PrintSettingsChange? _printSettingsBurst;
    private IDisposable? _printSettingsBurstReset;
    /// <summary>
    /// Object and key of the running state burst, plus its change and step. A change of another
    /// object or key ends it.
    /// </summary>
    private (IHistoryState State, string Key, StateChange Change, HistoryStep Step)? _stateBurst;
    private IDisposable? _stateBurstReset;
    /// <summary>
    /// Set and cleared together with IsRestoring. The recording paths check this field so changes
    /// made by a swap are not recorded as new steps.
    /// </summary>
    private bool _isRestoringFromHistory;
    private bool _isInTransformSession;
    /// <summary>
    /// True from the first property change of a burst until its timer fires. While it is true,
    /// further changes only re-arm the timer instead of pushing a snapshot.
    /// </summary>
    private bool _isInPropertyEditBurst;
    private IDisposable? _propertyEditBurstReset;

    /// <summary>
    /// Properties that should NOT trigger history on change
    /// </summary>
    private static readonly HashSet<string> IgnoredPropertiesForHistory =
    [
        nameof(ICanvasObject.Id),
        nameof(ICanvasObject.IsSelected),
        nameof(ICanvasObject.IsVisible),
        nameof(ICanvasObject.ZIndex),
        nameof(ICanvasObject.CanvasWidth),
        nameof(ICanvasObject.CanvasHeight),
        nameof(ICanvasObject.IsInPageTemplate),
        nameof(ICanvasObject.IsSelectable)
    ];

    public HistoryContext(ICanvasContext canvas, IFilesContext files)
    {
        _canvasContext = canvas;
        _filesContext = files;
        
        // Undo is possible only when a step exists and no restore or bracketed step is running. A
        // second restore started meanwhile would also be rejected by RestoreAsync.
        CanUndo = this.WhenAnyValue(history => history.NextUndo, history => history.IsBusy,
            (step, busy) => step != null && !busy);
        CanRedo = this.WhenAnyValue(history => history.NextRedo, history => history.IsBusy,
            (step, busy) => step != null && !busy);

        // Keeps a Changing subscription on every object in the canvas list, so property edits on
        // any of them can open a burst.
        _canvasObjectsTracking = _canvasContext.CanvasObjects
            .ToObservableChangeSet()
            .Subscribe(changes =>
            {
                foreach (var change in changes)
                    switch (change.Reason)
                    {
                        case ListChangeReason.Add:
                            TrackCanvasObject(change.Item.Current);
                            break;
                        case ListChangeReason.AddRange:
                            foreach (var obj in change.Range)
                                TrackCanvasObject(obj);
                            break;
                        case ListChangeReason.Remove:
                            UntrackCanvasObject(change.Item.Current);
                            break;
                        case ListChangeReason.RemoveRange:
                        // Clear carries the removed items in Range like RemoveRange, so every
                        // object gets untracked.
                        case ListChangeReason.Clear:
                            foreach (var obj in change.Range)
                                UntrackCanvasObject(obj);
                            break;
                        case ListChangeReason.Replace:
                            // A replaced slot untracks the old object before tracking the new one.
                            // If the same object is put back, TrackCanvasObject would otherwise
                            // skip it as already tracked.
                            UntrackCanvasObject(change.Item.Previous.Value);
                            TrackCanvasObject(change.Item.Current);
                            break;
                    }
            });
    }

    public IObservable<bool> CanUndo { get; }

    public IObservable<bool> CanRedo { get; }

    /// <summary>Named object properties changed: the canvas memento must be re-taken.</summary>
    public IObservable<Unit> Edited => _edited;

    /// <summary>An undo or redo swapped the canvas objects: everything showing them must redraw.</summary>
    public IObservable<Unit> CanvasRestored => _canvasRestored;

    /// <summary>A step moved files on disk: someone holding one under the old name must follow.</summary>
    public IObservable<(string From, string To)> FilesMoved => _filesMoved;

    /// <summary>
    /// Lets collaborators in the same assembly publish a file move to FilesMoved subscribers.
    /// </summary>
    internal void FileMoved(string from, string to) => _filesMoved.OnNext((from, to));

    public HistoryStep? NextUndo
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public HistoryStep? NextRedo
    {
        get;
        private set => this.RaiseAndSetIfChanged(ref field, value);
    }

    public IObservable<bool> Restoring => this.WhenAnyValue(history => history.IsRestoring);

    public bool IsRestoring
    {
        get;
        private set
        {
            this.RaiseAndSetIfChanged(ref field, value);
            // IsBusy is derived from IsRestoring and _open, so it needs its own notification
            // whenever one of them changes.
            this.RaisePropertyChanged(nameof(IsBusy));
        } 
    }

    public bool IsBusy => IsRestoring || _open != null;

    /// <summary>
    /// Every burst timer and the hold timeout run on this scheduler. Replacing it changes when all
    /// of them fire.
    /// </summary>
    public IScheduler Timers { get; set; } = DefaultScheduler.Instance;
    public const int MaxSteps = 100;
    /// <summary>
    /// 2L &lt;&lt; 30 is 2,147,483,648 bytes (2 GiB), compared with KeptBytes across both stacks.
    /// </summary>
    public long MaxKeptBytes { get; set; } = 2L << 30;

    /// <summary>
    /// Stored into each new step's location. RestoreAsync passes it back to ShowViewAsync before
    /// swapping.
    /// </summary>
    public Type? CurrentView { get; set; }
    public Func<Type, Task>? ShowViewAsync { get; set; }

    /// <summary>
    /// Recomputed on every read by summing all steps. Push reads it once per trimming iteration.
    /// </summary>
    public long KeptBytes => _undo.Concat(_redo).Sum(step => step.KeptBytes);
    public IReadOnlyList<HistoryStep> UndoSteps => _undo;
    public IReadOnlyList<HistoryStep> RedoSteps => _redo;

    public void ClearHistory()
    {
        // Discards the steps as well as emptying the lists, so their kept versions are let go.
        DropAll(_undo);
        DropAll(_redo);
        StacksChanged();
    }

    public void PushHistory() => PushHistory(HistoryDescription.EditObjects);

    /// <summary>
    /// Records a whole-canvas snapshot step: every named property, guide and measurement,
    /// as they are now.
    /// </summary>
    public void PushHistory(HistoryDescription description)
    {
        // Inside a bracketed step or during a restore, no separate snapshot is pushed, because the
        // scope or the swap already covers the canvas. Edited is still raised so the memento is
        // re-taken.
        if (_open != null || _isRestoringFromHistory)
        {
            _edited.OnNext(Unit.Default);
            return;
        }

        // The memento is taken now, before the pending property change lands, because callers
        // reach here from Changing notifications.
        Push(new HistoryStep(description, CurrentLocation(), [new CanvasChange(_canvasContext.CreateMemento())]));
        _edited.OnNext(Unit.Default);
    }

    /// <summary>
    /// New objects must be in the baseline of every step: objects are shared by reference
    /// across steps (and with the canvas), and a step predating one must not remove it.
    /// </summary>
    public void AddToEveryStep(IReadOnlyCollection<CanvasObjectModel> models)
    {
        if (models.Count == 0 || _open != null) return;
        // Every CanvasChange in both stacks gets a memento that also holds a copy of each new
        // model. Undoing to an older snapshot then keeps the object instead of removing it.
        foreach (var change in _undo.Concat(_redo).SelectMany(step => step.Changes).OfType<CanvasChange>())
            change.Memento = change.Memento.With(models.Select(SavedCanvasObjects.Copy));
    }

    /// <summary>
    /// Deleted objects must be out of the baseline of every older step too: a memento
    /// restored from such a step would otherwise materialize the deleted models.
    /// </summary>
    public void RemoveFromEveryStep(IReadOnlyCollection<Guid> ids)
    {
        if (ids.Count == 0) return;
        // Each CanvasChange memento in both stacks is replaced by one without these ids.
        foreach (var change in _undo.Concat(_redo).SelectMany(step => step.Changes).OfType<CanvasChange>())
            change.Memento = change.Memento.Without(ids);
    }

    /// <summary>
    /// Undo swaps the newest undo step and moves it onto the redo stack. The canvas size and fonts
    /// go to the HistorySwap used by every change in the step.
    /// </summary>
    public Task UndoAsync(double canvasWidth, double canvasHeight, IEnumerable<FontFamilyModel> fonts,
        Func<Task> waitForPageRenderedAsync) =>
        RestoreAsync(_undo, _redo, true, new HistorySwap(_filesContext, _canvasContext, canvasWidth, canvasHeight,
            fonts), waitForPageRenderedAsync);

    public Task RedoAsync(double canvasWidth, double canvasHeight, IEnumerable<FontFamilyModel> fonts,
        Func<Task> waitForPageRenderedAsync) =>
        RestoreAsync(_redo, _undo, false, new HistorySwap(_filesContext, _canvasContext, canvasWidth, canvasHeight,
            fonts), waitForPageRenderedAsync);

    /// <summary>
    /// Records one history step for an entire direct drag: pointer down through all the moves to
    /// pointer up, across any object, so one undo takes the whole drag back. Nested property
    /// changes while the manipulation runs are part of the same step.
    /// </summary>
    public void BeginTransformSession()
    {
        // A second Begin during a drag is ignored. The single snapshot is taken before the flag is
        // set, so it records the state before the first move.
        if (_isInTransformSession) return;
        PushHistory();
        _isInTransformSession = true;
    }

    /// <summary>
    /// Only clears the flag. The next property change after the drag starts a fresh burst if none
    /// is running.
    /// </summary>
    public void EndTransformSession() => _isInTransformSession = false;

    public void KeepFileVersionsIn(HistoryFolder folder)
    {
        _folder = folder;
        // From here on, file list edits, writes outside a step and print setting changes are
        // followed. Dispose unhooks these only when _folder is set.
        FileVersions.WrittenOutsideStep += OnWrittenOutsideStep;
        _filesContext.Files.CollectionChanged += OnFilesChanged;

        // Each file's Changing stream is filtered to print setting names and moved to the main
        // thread. Changes made by a swap or a bracketed step are left out as they happen, since
        // both may be over by the time the main thread gets to them. SubscribeMany drops a file's
        // subscription when it leaves the list.
        _printSettingsTracking = _filesContext.Files
            .ToObservableChangeSet()
            .SubscribeMany(file => OnUiThread(file.Changing
                .Where(args => args.PropertyName != null &&
                               PrintSettings.Properties.Contains(args.PropertyName) &&
                               !_isRestoringFromHistory && _open == null))
                .Subscribe(_ => OnPrintSettingChanging()))
            .Subscribe();
    }

    /// <summary>Adds undone are captured where the user imports them; redone ones get theirs here.</summary>
    private void OnFilesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // File list changes made by a swap or inside a bracketed step are ignored here.
        if (IsBusy) return;
        // Collects every FileListChange in both stacks, so a removed file is forgotten by each one
        // and an added one is adopted by each one.
        var history = _undo.Concat(_redo).SelectMany(step => step.Changes).OfType<FileListChange>().ToList();
        if (e.Action == NotifyCollectionChangedAction.Remove)
            foreach (var file in e.OldItems?.OfType<FileModel>() ?? [])
                history.ForEach(change => change.Forget(file));
        if (e.Action == NotifyCollectionChangedAction.Add)
            foreach (var file in e.NewItems?.OfType<FileModel>() ?? [])
                history.ForEach(change => change.Adopt(file));
    }

    private void OnPrintSettingChanging()
    {
        // Changes made by a restore, or inside a bracketed step that captures print settings
        // itself, are not recorded.
        if (_isRestoringFromHistory || _open != null) return;
        
        if (_printSettingsBurst == null)
        {
            // Only the first change of a burst snapshots the print settings of every file. Because
            // Changing fires before the value changes, the snapshot holds the values before the
            // burst.
            var change = new PrintSettingsChange(PrintSettings.OfEach(_filesContext.Files));
            Push(new HistoryStep(HistoryDescription.ChangePrintSettings, CurrentLocation(), [change]));
            _printSettingsBurst = change;
        }

        // Each further change re-arms the 300 ms timer, so the burst ends 300 ms after its last
        // change.
        _printSettingsBurstReset?.Dispose();
        _printSettingsBurstReset = Observable.Timer(PropertyEditBurstTimeout, Timers)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => EndPrintSettingsBurst());
    }

    private void EndPrintSettingsBurst()
    {
        // Called from the timer, from Push and from RestoreAsync, so it must also work when no
        // burst is running.
        _printSettingsBurstReset?.Dispose();
        _printSettingsBurstReset = null;
        
        var burst = _printSettingsBurst;
        if (burst == null) return;
        _printSettingsBurst = null;
        
        // If KeepChanged returns true, or nothing is on the undo stack, the step stays as
        // recorded.
        if (burst.KeepChanged() || _undo.Count == 0) return;
        // Otherwise the step is removed only while it is still the newest undo step. A step pushed
        // after it has already ended the burst through Push.
        if (_undo[^1].Changes.Contains(burst))
        {
            _undo.RemoveAt(_undo.Count - 1);
            StacksChanged();
        }
    }

    /// <summary>
    /// Opens a bracketed step: until its <see cref="HistoryStepScope.EndStepAsync"/>, file
    /// versions and moves are collected into it instead of being taken apart. Nested scopes and
    /// calls while restoring are ignored — they fold into the open step.
    /// </summary>
    public HistoryStepScope BeginStep(HistoryDescription description)
    {
        // A nested call, or a call before KeepFileVersionsIn, gets the inner scope and records
        // nothing of its own.
        if (_open != null || _folder == null) return HistoryStepScope.Inner;
        // A running state burst is ended first, so its step is settled before the scope snapshots
        // states.
        EndStateBurst();
        
        // The scope captures location, canvas memento, recovered object ids, the file list and
        // tracked states as they are before the operation. EndStepAsync compares each against its
        // state afterwards.
        var scope = new HistoryStepScope(this, description, CurrentLocation(), _canvasContext.CreateMemento(),
            _canvasContext.RecoveredObjectIds, _folder, _filesContext.Files, _states);
        _open = scope;
        this.RaisePropertyChanged(nameof(IsBusy));
        // File versions written from now on are handed to this scope until it closes.
        FileVersions.Keeper = scope;
        return scope;
    }

    /// <summary>Suspends until no operation is running: history restore, or a step being applied.</summary>
    public async Task WaitTillIdleAsync()
    {
        // Returns at once when idle. Otherwise it waits for the first IsBusy notification that is
        // false.
        if (IsBusy) await this.WhenAnyValue(history => history.IsBusy).Where(busy => !busy).FirstAsync();
    }

    /// <summary>
    /// Holds back a running step (a written-on file must not restore on its own) until the
    /// returned subscription is disposed. A no-op when no step is running. Also capped by
    /// <see cref="HoldTimeout"/>: a hold whose unhold call was missed is not the step's forever.
    /// </summary>
    public IDisposable HoldStep()
    {
        // The inner case hands out an empty disposable, so callers can always dispose what they
        // get.
        if (_open == null) return Disposable.Empty;
        int generation;
        lock (_holds)
        {
            generation = _holdGeneration;
            // Count and generation are read and written under the same lock as the unhold, so a
            // DropHolds cannot slip in between them.
            _holds.OnNext(_holds.Value + 1);
        }

        return Disposable.Create(() =>
        {
            lock (_holds)
            {
                // Example: a hold taken in generation 3 makes the count 1. The step times out and
                // DropHolds sets generation 4 and count 0. The next step's hold makes the count 1,
                // and the late unhold sees 3 ≠ 4 and leaves it at 1.
                if (generation == _holdGeneration)
                    _holds.OnNext(_holds.Value - 1);
            }
        });
    }

    /// <summary>Holds forgotten by a restore forget their unhold calls: the later unhold must
    /// not steal a count from the step that opens once this one is gone.</summary>
    private void DropHolds()
    {
        lock (_holds)
        {
            _holdGeneration++;
            _holds.OnNext(0);
        }
    }

    /// <summary>Watches an object for as long as the returned subscription is alive.</summary>
    public IDisposable Track(IHistoryState state)
    {
        // Disposing the returned subscription removes the state, so later scopes no longer
        // snapshot it.
        _states.Add(state);
        return Disposable.Create(() => _states.Remove(state));
    }

    /// <summary>
    /// A tracked object's property is about to change: records the state before it. Consecutive
    /// changes of the same property on the same object coalesce into one step.
    /// </summary>
    public void StateChanging(IHistoryState state, string key, HistoryDescription description)
    {
        // A restore or a bracketed step takes the before state in its own way, so no burst step is
        // recorded here.
        if (_isRestoringFromHistory || _open != null) return;
        
        // A change to the same object and key continues the burst. Switching to another object or
        // key ends the old burst and records a new before state.
        if (_stateBurst == null || _stateBurst.Value.State != state || _stateBurst.Value.Key != key)
        {
            EndStateBurst();
            var change = new StateChange(state, state.Capture());
            var step = new HistoryStep(description, CurrentLocation(), [change]);
            // The redo stack is kept because the burst may end with nothing changed, in which case
            // the user's redo steps should survive.
            Push(step, keepRedo: true);
            _stateBurst = (state, key, change, step);
        }

        _stateBurstReset?.Dispose();
        // Each change re-arms the 1 s timer, so the burst ends one second after its last change.
        _stateBurstReset = Observable.Timer(StateEditBurstTimeout, Timers)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => EndStateBurst());
    }

    private void EndStateBurst()
    {
        _stateBurstReset?.Dispose();
        _stateBurstReset = null;
        
        if (_stateBurst is not { } burst) return;
        _stateBurst = null;
        
        // A real change now invalidates the redo stack. A burst that changed nothing is taken off
        // the undo stack, but only if it is still the newest step.
        if (!burst.Change.IsUnchanged)
        {
            DropAll(_redo);
        }
        else if (_undo.Count > 0 && ReferenceEquals(_undo[^1], burst.Step))
        {
            _undo.RemoveAt(_undo.Count - 1);
        }

        StacksChanged();
    }

    /// <summary>
    /// Takes a just-recorded step back out of the stack, restoring what it changed: for when a
    /// recording turns out not to have had anything to record.
    /// </summary>
    public async Task TakeBackAsync(HistoryStepScope scope)
    {
        // Nothing is taken back when the scope recorded no step, or when a later step has already
        // been pushed above it.
        if (scope.Taken is not { } step) return;
        if (_undo.Count == 0 || !ReferenceEquals(_undo[^1], step)) return;
        
        // The swap is built only to read the current canvas size, so the undo restores at the size
        // in use now.
        var (width, height) = new HistorySwap(_filesContext, _canvasContext, 0, 0, []).CanvasSizeNow();
        // No fonts and no render wait are passed. Once the undo succeeds, the step sits on top of
        // the redo stack and is then discarded there.
        await UndoAsync(width, height, [], () => Task.CompletedTask);
        if (_redo.Count > 0 && ReferenceEquals(_redo[^1], step))
        {
            Drop(_redo, _redo.Count - 1);
            StacksChanged();
        }
    }

    internal async Task EndStepAsync(HistoryStepScope scope)
    {
        // Only the scope BeginStep opened can end it. An inner scope's call returns here.
        if (_open != scope) return;
        try
        {
            // The requests that opened the step are not all replies yet or have not been
            // dispatched yet: give them time to poke the canvas context before closing over it.
            await Observable.Return(Unit.Default).ObserveOn(RxSchedulers.MainThreadScheduler).FirstAsync();
            // Task.Yield lets continuations already queued on the context run before the scope is
            // closed.
            await Task.Yield();
            // Waits for all holds to be released, or for HoldTimeout. On timeout the Catch yields
            // false instead of throwing, and the step closes anyway.
            await _holds.Where(holds => holds <= 0).Select(_ => true).Take(1)
                .Timeout(HoldTimeout, Timers).Catch(Observable.Return(false));
            DropHolds(); // anyone still holding forgot to let go
            scope.Close();

            // The order of changes matters: RestoreAsync applies non-canvas changes in this order
            // on redo and in reverse on undo. Canvas changes are always applied last.
            var changes = new List<IHistoryChange>();
            var moves = scope.Moves;
            if (moves is { Count: > 0 }) changes.Add(new FileMovesChange(moves));
            
            var versions = scope.Versions;
            if (versions.Count > 0 && _folder != null)
            {
                // Fingerprints read the files on disk, so they are computed on the thread pool
                // rather than the UI thread.
                await Task.Run(() =>
                {
                    foreach (var version in versions)
                    {
                        version.Live = FileFingerprint.Of(version.FullFileName);
                        version.Kept = version.KeptPath != null ? FileFingerprint.Of(version.KeptPath) : null;
                    }
                });
                
                foreach (var version in versions)
                {
                    var (before, pagesBefore) = scope.PagesBefore(version.FullFileName);
                    // The file model from before the step is preferred. A file that appeared
                    // during the step is looked up in the current list by full name.
                    version.File = before ?? _filesContext.Files.FirstOrDefault(f => f.FullFileName == version.FullFileName);
                    version.KeptPages = pagesBefore;
                    version.LivePages = version.File != null ? FilePages.Of(version.File) : null;
                }
                
                changes.Add(new FileVersionsChange(_folder, versions));
            }

            // The file list is compared by order and by reference, so a reorder also records a
            // FileListChange.
            if (!scope.FilesBefore.SequenceEqual(_filesContext.Files))
                changes.Add(new FileListChange(scope.FilesBefore));
            
            foreach (var (state, before) in scope.StatesBefore)
                if (!state.IsSame(before, state.Capture()))
                    changes.Add(new StateChange(state, before));

            if (PrintSettingsChange.Between(scope.PrintSettingsBefore) is { } print)
                changes.Add(print);
            if (RecoveredObjectsChange.Between(scope.RecoveredBefore, _canvasContext.RecoveredObjectIds) is { } recovered)
                changes.Add(recovered);
            // The canvas is recorded only when the set of objects differs from the memento taken
            // at BeginStep.
            if (!scope.CanvasBefore.HasSameObjects(_canvasContext.CreateMemento()))
                changes.Add(new CanvasChange(scope.CanvasBefore));
            if (changes.Count == 0) return; // nothing happened: not a step

            // Without this reset, a property change just after the step would fall into a burst
            // that began before it and push no snapshot.
            _isInPropertyEditBurst = false; // a later, same-named change is a new step of its own
            var step = new HistoryStep(scope.Description, scope.Location, changes);
            Push(step);
            // Lets TakeBackAsync find exactly this step later.
            scope.Taken = step;
        }
        finally
        {
            // Runs also on the early return and on failure, so the next BeginStep is never blocked
            // by a stale scope.
            _open = null;
            this.RaisePropertyChanged(nameof(IsBusy));
        }
    }

    private HistoryLocation CurrentLocation()
    {
        // Page index and file id are taken as they are now, so RestoreNavigation can bring the
        // user back to where the step was made.
        return new HistoryLocation(CurrentView, _filesContext.SelectedFile?.Id, _filesContext.PageIndex);
    }

    /// <summary>
    /// A new undoable step. <paramref name="keepRedo"/>: the redo stack stays until the state
    /// burst ends and shows whether anything changed.
    /// </summary>
    private void Push(HistoryStep step, bool keepRedo = false)
    {
        // Pushing any other step ends a running print settings burst or state burst first, so a
        // burst never spans another step.
        if (_printSettingsBurst != null && !step.Changes.Contains(_printSettingsBurst))
            EndPrintSettingsBurst();
        if (_stateBurst is { } burst && burst.Step != step)
            EndStateBurst();
        _undo.Add(step);
        // keepRedo is true only for a state burst's step. EndStateBurst clears the redo stack
        // later if the burst changed something.
        if (!keepRedo) DropAll(_redo);
        // Oldest steps go first: beyond 100 steps, or while kept bytes exceed the cap and more
        // than one step remains.
        while (_undo.Count > MaxSteps || _undo.Count > 1 && KeptBytes > MaxKeptBytes)
            Drop(_undo, 0); // the newest step always stays, even over the byte cap
        StacksChanged();
    }

    /// <summary>Forgets a step and its kept versions, so their bytes are freed and deletable.</summary>
    private static void Drop(List<HistoryStep> steps, int index)
    {
        // Discard comes before removal, so the step's kept versions are released while the step is
        // still reachable.
        steps[index].Discard();
        steps.RemoveAt(index);
    }

    /// <summary>
    /// Forgets every step in the list.
    /// </summary>
    private static void DropAll(List<HistoryStep> steps)
    {
        foreach (var step in steps) step.Discard();
        steps.Clear();
    }

    /// <summary>
    /// Forgets every step that changed any of these files: they restored onto a file this app
    /// did not write, so the step's kept version is no longer that file's content.
    /// </summary>
    private void DropStepsHolding(IReadOnlyCollection<string> fullFileNames)
    {
        // Walks each list from the end so removing at i does not shift the steps still to be
        // checked. File names are compared ignoring case.
        foreach (var steps in new[] { _undo, _redo })
            for (var i = steps.Count - 1; i >= 0; i--)
                if (steps[i].Files.Intersect(fullFileNames, StringComparer.OrdinalIgnoreCase).Any())
                    Drop(steps, i);
        StacksChanged();
    }

    private void StacksChanged()
    {
        // NextUndo and NextRedo drive CanUndo and CanRedo, so every stack edit must end here.
        NextUndo = _undo.LastOrDefault();
        NextRedo = _redo.LastOrDefault();
    }

    /// <summary>
    /// Applies <paramref name="from"/>'s last step and moves it to <paramref name="to"/>. On
    /// disk, when the versions and files no longer match, nothing is left half applied: the
    /// swapped changes are swapped back, steps holding the changed files are forgotten, and
    /// files left behind are carried in the exception.
    /// </summary>
    private async Task RestoreAsync(List<HistoryStep> from, List<HistoryStep> to, bool undo,
        HistorySwap swap, Func<Task> waitForPageRenderedAsync)
    {
        // A restore started while another is running, or while a bracketed step is open, is
        // ignored.
        if (from.Count == 0 || IsBusy) return;
        
        EndPrintSettingsBurst();
        EndStateBurst();
        // Ending the bursts can take the newest undo step back off when it changed nothing, so the
        // list is checked again.
        if (from.Count == 0) return;
        
        var step = from[^1];
        var swapped = new List<IHistoryChange>();
        IDisposable? drawingHeld = null;
        IsRestoring = true;
        _isRestoringFromHistory = true;
        try
        {
            // The view the step was made in is shown first, so the user sees the step applied.
            if (step.Location.View is { } view && ShowViewAsync != null)
                await ShowViewAsync(view);

            // Non-canvas changes are swapped under a drawing hold. Undo walks them newest first,
            // redo in recorded order, and each one is noted so it can be swapped back.
            drawingHeld = DrawingHold.Hold();
            foreach (var change in undo ? step.Changes.Where(c => c is not CanvasChange).Reverse() : step.Changes.Where(c => c is not CanvasChange))
            {
                await change.SwapAsync(swap);
                swapped.Add(change);
            }

            drawingHeld.Dispose();
            // Navigation is compared before it is restored, because RestoreNavigation changes the
            // values the comparison reads.
            var navigationChanges = NavigationWillChange(step.Location);
            RestoreNavigation(step.Location);
            if (navigationChanges)
                await waitForPageRenderedAsync();
            
            var canvasChanges = step.Changes.OfType<CanvasChange>().ToList();
            foreach (var change in canvasChanges)
            {
                await change.SwapAsync(swap);
                swapped.Add(change);
            }

            if (canvasChanges.Count > 0) _canvasRestored.OnNext(Unit.Default);
            foreach (var file in step.Changes.OfType<FileVersionsChange>().SelectMany(c => c.Files))
                UiMessages.Send(new FileContentReplacedPayload(file), "FileContentReplaced");
            
            // The step moves to the other stack only if it is still in the source list.
            var redoIndex = from.FindLastIndex(s => s == step);
            if (redoIndex >= 0)
            {
                from.RemoveAt(redoIndex);
                to.Add(step);
            }
        }
        catch (Exception error)
        {
            // Files changed behind the app's back and files stranded mid-swap are gathered from
            // the error. Failed swap-backs below add to both lists.
            var changedFiles = error is HistoryFilesChangedException changed
                ? changed.FullFileNames.ToList()
                : [];
            var leftBehind = error is HistoryFilesLeftBehindException abandoned
                ? abandoned.Files.ToList()
                : [];
            using (DrawingHold.Hold())
            {
                drawingHeld?.Dispose();
                // Swapped changes are swapped again in reverse order. A swap is its own inverse
                // here, so this returns them to their state before the restore.
                foreach (var change in swapped.Reverse<IHistoryChange>())
                    try
                    {
                        await change.SwapAsync(swap);
                    }
                    catch (HistoryFilesChangedException retryChanged)
                    {
                        changedFiles.AddRange(retryChanged.FullFileNames);
                        leftBehind.AddRange(change.LeftBehind);
                    }
                    catch (Exception retryError) when (retryError is IOException or UnauthorizedAccessException)
                    {
                        leftBehind.AddRange(change.LeftBehind);
                    }
            }

            if (swapped.OfType<CanvasChange>().Any()) _canvasRestored.OnNext(Unit.Default);
            // Stranded files in the history folder are copied out beside their originals before
            // any step is dropped.
            if (leftBehind.Count > 0) leftBehind = await RecoverAsync(step, leftBehind);
            if (changedFiles.Count > 0) DropStepsHolding(changedFiles);
            // Every file that may have been rewritten, and still exists, is announced as replaced
            // so open views reload it.
            if (swapped.Count > 0 || leftBehind.Count > 0)
                foreach (var file in step.Changes.OfType<FileVersionsChange>().SelectMany(c => c.Files)
                             .Concat(leftBehind.Select(f => f.FullFileName))
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .Where(File.Exists))
                    UiMessages.Send(new FileContentReplacedPayload(file), "FileContentReplaced");
            
            if (leftBehind.Count > 0)
            {
                // Steps referring to a stranded file by its original or its current path are
                // forgotten.
                DropStepsHolding(leftBehind.SelectMany(f => new[] { f.FullFileName, f.Now }).ToList());
                var innerError = error is HistoryFilesLeftBehindException left ? left.InnerException : error;
                // The inner error is unwrapped from an earlier HistoryFilesLeftBehindException or
                // FileSetAsideException, so the thrown exception carries the underlying cause.
                throw new HistoryFilesLeftBehindException(leftBehind,
                    innerError is FileSetAsideException set ? set.InnerException : innerError);
            }

            throw;
        }
        finally
        {
            // The hold is released, the flags are cleared and NextUndo and NextRedo are refreshed
            // on every path. A failed step stays in the source list unless it was dropped.
            drawingHeld?.Dispose();
            _isRestoringFromHistory = false;
            IsRestoring = false;
            StacksChanged();
        }

        // Reached only on success. Edited tells listeners to re-take the canvas memento after the
        // canvas changed.
        if (step.ChangesCanvas)
            _edited.OnNext(Unit.Default);
    }

    /// <summary>
    /// Files left behind in the history folder are copied to a recovered copy beside their
    /// original and kept for the user; anyone else's stay where they are. Versions of the step
    /// kept under a recovered name are no longer the step's.
    /// </summary>
    private async Task<List<FileLeftBehind>> RecoverAsync(HistoryStep step, List<FileLeftBehind> leftBehind)
    {
        if (_folder is not { } folder) return leftBehind;
        
        var recovered = await Task.Run(() => leftBehind.Select(file =>
        {
            // Only files whose current copy lies directly in the history folder are recovered.
            // Files elsewhere are returned unchanged.
            if (!string.Equals(Path.GetDirectoryName(file.Now), folder.Path, StringComparison.OrdinalIgnoreCase))
                return file;
            
            // Picks the first free name. For score.pdf this is "score (recovered).pdf", then
            // "score (recovered 2).pdf" if that exists, and so on.
            var n = 1;
            while (File.Exists(RecoveredPath(file.FullFileName, n))) n++;
            var name = RecoveredPath(file.FullFileName, n);
            
            try
            {
                FileAccessRetry.Execute(() => File.Copy(file.Now, name));
                return file with { Now = name };
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A failed copy deletes whatever partial file it left and keeps the file's current
                // location.
                HistoryFolder.Delete(name);
                return file;
            }
        }).ToList());

        // Names still inside the history folder after the copy attempts are kept for the user. The
        // step's versions stop pointing at them, so discarding the step does not delete them.
        var recoveredInFolder = recovered.Select(f => f.Now)
            .Where(now => string.Equals(Path.GetDirectoryName(now), folder.Path, StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var name in recoveredInFolder) folder.KeepForUser(name);
        foreach (var version in step.Changes.OfType<FileVersionsChange>().SelectMany(c => c.Versions))
            if (version.KeptPath != null && recoveredInFolder.Contains(version.KeptPath)) version.KeptPath = null;
        
        return recovered;
    }

    private static string RecoveredPath(string fullFileName, int n)
    {
        var base_ = Path.GetFileNameWithoutExtension(fullFileName);
        // The number suffix is left out for the first name, so n = 1 gives "(recovered)" and n = 3
        // gives "(recovered 3)".
        var name = n == 1 ? $"{base_} (recovered)" : $"{base_} (recovered {n})";
        return Path.Combine(Path.GetDirectoryName(fullFileName) ?? "", name + Path.GetExtension(fullFileName));
    }

    /// <summary>
    /// The file and page the step views, if still there, are selected again — a step must
    /// not edit a file the user cannot see the step applied to.
    /// </summary>
    private void RestoreNavigation(HistoryLocation location)
    {
        // When the step's file is gone, the selection becomes null and the recorded page index is
        // kept as is.
        var file = _filesContext.Files.FirstOrDefault(f => f.Id == location.SelectedFileId);
        _filesContext.SelectedFile = file;
        _filesContext.PageIndex =
            file is { NumPages: > 0 } ? Math.Min(location.PageIndex, file.NumPages - 1) : location.PageIndex;
    }

    private bool NavigationWillChange(HistoryLocation target)
    {
        // True when either the selected file or the page differs, which makes RestoreAsync wait
        // for a render.
        return target.SelectedFileId != _filesContext.SelectedFile?.Id
               || target.PageIndex != _filesContext.PageIndex;
    }

    private void OnWrittenOutsideStep(string fullFileName)
    {
        // May be raised off the UI thread: the versions are only touched on it.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnWrittenOutsideStep(fullFileName));
            return;
        }

        // In each stack, only the newest step touching this file is considered. Its versions of
        // the file get the new fingerprint, so they match the file's current content.
        var versions = new[] { _undo, _redo }
            .Select(steps => steps.LastOrDefault(step => step.Files.Contains(fullFileName, StringComparer.OrdinalIgnoreCase)))
            .OfType<HistoryStep>()
            .SelectMany(step => step.Changes.OfType<FileVersionsChange>())
            .SelectMany(change => change.Versions)
            .Where(version => string.Equals(version.FullFileName, fullFileName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (versions.Count == 0) return;

        var now = FileFingerprint.Of(fullFileName);
        foreach (var version in versions)
            version.Live = now;
    }

    private void TrackCanvasObject(ICanvasObject obj)
    {
        // An object already tracked, or one that is not a ReactiveObject, gets no subscription.
        if (_objectSubscriptions.ContainsKey(obj)) return;

        if (obj is not ReactiveObject reactive) return;

        // Changing fires before the value is set, so the snapshot pushed by the handler holds the
        // old value.
        var subscription = OnUiThread(reactive.Changing
                .Where(args => ShouldTrackProperty(args.PropertyName, args.Sender)))
            .Subscribe(_ => OnCanvasObjectPropertyChanging());

        _objectSubscriptions[obj] = subscription;
    }

    /// <summary>
    /// Hands a Changing notification on at once when it is raised on the UI thread, while the
    /// property still holds its old value, and posts it to the UI thread otherwise.
    /// </summary>
    private static IObservable<T> OnUiThread<T>(IObservable<T> changing) =>
        Observable.Create<T>(observer => changing.Subscribe(value =>
        {
            if (Dispatcher.UIThread.CheckAccess()) observer.OnNext(value);
            else Dispatcher.UIThread.Post(() => observer.OnNext(value));
        }));

    private void UntrackCanvasObject(ICanvasObject obj)
    {
        // Objects that were never tracked are ignored.
        if (_objectSubscriptions.TryGetValue(obj, out var subscription))
        {
            subscription.Dispose();
            _objectSubscriptions.Remove(obj);
        }
    }

    /// <summary>
    /// Determines if a property change should trigger history save.
    /// </summary>
    private static bool ShouldTrackProperty(string? propertyName, IReactiveObject sender)
    {
        // A null or empty name carries no property and never records.
        if (string.IsNullOrEmpty(propertyName)) return false;

        // Special cases for different object types
        if (sender is PartInstrumentsCanvasObject or WorkDetailsCanvasObject or PartNumbersCanvasObject)
        {
            // For these three types, Text never records on its own.
            if (propertyName == nameof(PartInstrumentsCanvasObject.Text))
                return false;
        }

        // Don't save PartNumbersCanvasObject.PreviewAs
        if (sender is PartNumbersCanvasObject && propertyName == nameof(PartNumbersCanvasObject.PreviewAs))
            return false;

        // Don't save page number values that follow the page
        if (sender is PageNumbersCanvasObject && PageNumbersCanvasObject.PageContextProperties.Contains(propertyName))
            return false;

        // A marked range's values follow the marks; only its own may record
        if (sender is MarkedRangeCanvasObject marks && marks.IsPageContextProperty(propertyName))
            return false;

        // A drawing in progress records once, on release
        if (sender is FreeformCanvasObject && FreeformCanvasObject.EditingProperties.Contains(propertyName))
            return false;
        
        // Same
        if (sender is FreeformLineCanvasObject && FreeformLineCanvasObject.EditingProperties.Contains(propertyName))
            return false;

        // For all remaining names, only the fixed ignore list blocks recording.
        return !IgnoredPropertiesForHistory.Contains(propertyName);
    }

    /// <summary>
    /// Called when a canvas object's property is about to change.
    /// Saving is paused while the burst timer runs, so a continuous edit
    /// (typing, slider drag) collapses into one history step.
    /// </summary>
    private void OnCanvasObjectPropertyChanging()
    {
        // During a drag the session's single snapshot covers every change, and during a restore
        // nothing records.
        if (_isRestoringFromHistory || _isInTransformSession) return;

        if (!_isInPropertyEditBurst)
        {
            // Only the first change of a burst pushes a snapshot. Later changes re-arm the 300 ms
            // timer, so a slider dragged continuously becomes one step.
            PushHistory();
            _isInPropertyEditBurst = true;
        }

        _propertyEditBurstReset?.Dispose();
        _propertyEditBurstReset = Observable.Timer(PropertyEditBurstTimeout, Timers)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(_ => _isInPropertyEditBurst = false);
    }


    public void Dispose()
    {
        // Disposes every object subscription and timer this instance started.
        _canvasObjectsTracking?.Dispose();
        foreach (var subscription in _objectSubscriptions.Values)
            subscription.Dispose();
        _objectSubscriptions.Clear();
        _propertyEditBurstReset?.Dispose();
        _stateBurstReset?.Dispose();

        // The file list handler, the write hook and print setting tracking exist only after
        // KeepFileVersionsIn, which also sets _folder.
        if (_folder != null)
        {
            FileVersions.WrittenOutsideStep -= OnWrittenOutsideStep;
            _filesContext.Files.CollectionChanged -= OnFilesChanged;
            _printSettingsTracking?.Dispose();
            _printSettingsBurstReset?.Dispose();
        }
    }
}
