/*
 * Records undo and redo snapshots of the canvas together with the selected file and page index. It
 * watches every canvas object's Changing events and pushes a snapshot before the first change of
 * an edit burst. Later changes within 300 ms of the previous one are folded into that same entry.
 * Undo and redo swap snapshots between the two stacks, navigate back to the saved file and page,
 * and wait for that page to render before rebuilding the canvas. Flags suppress recording while a
 * snapshot is being applied and during a transform session.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using DynamicData.Binding;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.TextAndNumbering.Models;
using rallezo.ViewModels.Editor;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.Context.Canvas;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Collections;
using ReactiveUI;
using System;

namespace rallezo.Context.History
{
    public class HistoryContext : ReactiveObject, IHistoryContext, IDisposable
    {
        /// <summary>
        /// Each change restarts this timer. Changes at 0, 200 and 450 ms produce one undo entry;
        /// changes at 0 and 400 ms produce two.
        /// </summary>
        private static readonly TimeSpan PropertyEditBurstTimeout = TimeSpan.FromMilliseconds(300);

        private readonly ICanvasContext _canvasContext;
        private readonly IFilesContext _filesContext;

        private readonly ObservableStack<RallezoMemento> _undo = new();
        private readonly ObservableStack<RallezoMemento> _redo = new();

        /// <summary>
        /// Holds one Changing subscription per tracked object; the key check in TrackCanvasObject
        /// prevents duplicate subscriptions.
        /// </summary>
        private readonly Dictionary<ICanvasObject, IDisposable> _objectSubscriptions = new();

        private bool _isRestoringFromHistory;
        private bool _isInTransformSession;
        private bool _isInPropertyEditBurst;
        private IDisposable? _propertyEditBurstReset;
        private IDisposable? _canvasObjectsTracking;

        /// <summary>
        /// These properties are changed by selection, visibility and layout code, not by the user's
        /// edits, so changes to them never create undo entries.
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

        public IObservable<bool> CanUndo { get; }
        public IObservable<bool> CanRedo { get; }

        public HistoryContext(ICanvasContext canvas, IFilesContext files)
        {
            _canvasContext = canvas;
            _filesContext = files;

            CanUndo = this.WhenAnyValue(h => h._undo.Count).Select(c => c > 0);
            CanRedo = this.WhenAnyValue(h => h._redo.Count).Select(c => c > 0);

            // Keeps the per-object subscriptions in step with the collection, so objects added
            // after construction, including those rebuilt from a memento, are tracked as well.
            _canvasObjectsTracking = _canvasContext.CanvasObjects.ToObservableChangeSet()
                .Subscribe(changes =>
                {
                    foreach (var change in changes)
                    {
                        switch (change.Reason)
                        {
                            case DynamicData.ListChangeReason.Add:
                                TrackCanvasObject(change.Item.Current);
                                break;

                            case DynamicData.ListChangeReason.AddRange:
                                foreach (var item in change.Range)
                                    TrackCanvasObject(item);
                                break;

                            case DynamicData.ListChangeReason.Remove:
                                UntrackCanvasObject(change.Item.Current);
                                break;

                            case DynamicData.ListChangeReason.RemoveRange:
                            case DynamicData.ListChangeReason.Clear:
                                foreach (var item in change.Range)
                                    UntrackCanvasObject(item);
                                break;

                            case DynamicData.ListChangeReason.Replace:
                                // A replaced object is untracked before its successor is tracked,
                                // so the old instance no longer triggers history.
                                UntrackCanvasObject(change.Item.Previous.Value);
                                TrackCanvasObject(change.Item.Current);
                                break;
                        }
                    }
                });
        }

        public void ClearHistory()
        {
            _undo.Clear();
            _redo.Clear();
        }

        public void PushHistory()
        {
            _undo.Push(CreateMemento());
            // A new edit starts a new branch of history, so everything that could have been redone
            // is dropped.
            _redo.Clear();
        }

        public async Task UndoAsync(
            double canvasWidth,
            double canvasHeight,
            IEnumerable<FontFamilyModel> fonts,
            Func<Task> waitForPageRenderedAsync)
        {
            if (!_undo.Any())
                return;

            var memento = _undo.Pop();

            // The current canvas goes onto the redo stack before the popped memento is applied, so
            // a later RedoAsync can return here.
            var beforeNow = CreateMemento();
            var filesBefore = new FilesContextMemento(
                memento.Files.SelectedFileId,
                memento.Files.PageIndex);
            var currentForRedo = new RallezoMemento(beforeNow.Canvas, filesBefore);
            _redo.Push(currentForRedo);

            // Awaited last, after both stacks are updated, so CanUndo and CanRedo already reflect
            // the swap while the page renders.
            await ApplyMementoAsync(memento, canvasWidth, canvasHeight, fonts, waitForPageRenderedAsync);
        }

        public async Task RedoAsync(
            double canvasWidth,
            double canvasHeight,
            IEnumerable<FontFamilyModel> fonts,
            Func<Task> waitForPageRenderedAsync)
        {
            if (!_redo.Any())
                return;

            var memento = _redo.Pop();

            var beforeNow = CreateMemento();
            var filesBefore = new FilesContextMemento(
                memento.Files.SelectedFileId,
                memento.Files.PageIndex);
            var currentForUndo = new RallezoMemento(beforeNow.Canvas, filesBefore);
            _undo.Push(currentForUndo);

            await ApplyMementoAsync(memento, canvasWidth, canvasHeight, fonts, waitForPageRenderedAsync);
        }

        public void BeginTransformSession()
        {
            // Repeated Begin calls record nothing further; one snapshot covers the whole drag
            // until EndTransformSession.
            if (_isInTransformSession) return;
            PushHistory();
            _isInTransformSession = true;
        }

        public void EndTransformSession()
        {
            // Until this runs, property changes are not recorded, so a caller that misses it stops
            // all automatic history.
            _isInTransformSession = false;
        }

        private RallezoMemento CreateMemento()
        {
            var canvasContextMemento = _canvasContext.CreateMemento();

            var filesContextMemento = new FilesContextMemento(
                _filesContext.SelectedFile?.Id,
                _filesContext.PageIndex);

            return new RallezoMemento(canvasContextMemento, filesContextMemento);
        }

        private void RestoreNavigationFromMemento(RallezoMemento memento)
        {
            var file = _filesContext.Files.FirstOrDefault(f => f.Id == memento.Files.SelectedFileId);
            // If the saved file no longer exists, SelectedFile becomes null.
            _filesContext.SelectedFile = file;
            _filesContext.PageIndex = memento.Files.PageIndex;
        }

        private void ApplyCanvasFromMemento(
            RallezoMemento memento,
            double canvasWidth,
            double canvasHeight,
            IEnumerable<FontFamilyModel> fonts)
        {
            var pageNumber = _filesContext.PageNumber;
            // With no selected file the page count is 0.
            var numPages = _filesContext.SelectedFile?.NumPages ?? 0;

            _canvasContext.ApplyMemento(
                memento.Canvas,
                canvasWidth,
                canvasHeight,
                fonts,
                pageNumber,
                numPages);
        }

        private async Task ApplyMementoAsync(
            RallezoMemento memento,
            double canvasWidth,
            double canvasHeight,
            IEnumerable<FontFamilyModel> fonts,
            Func<Task> waitForPageRenderedAsync)
        {
            _isRestoringFromHistory = true;
            try
            {
                // The check must run before navigation is restored, because after that the current
                // and target states would always match.
                var navigationWillChange = NavigationWillChange(memento);

                RestoreNavigationFromMemento(memento);

                if (navigationWillChange)
                {
                    // The page is waited on only when the file or page actually changes; the page
                    // number and page count are then read from the newly selected file.
                    await waitForPageRenderedAsync();
                }

                ApplyCanvasFromMemento(memento, canvasWidth, canvasHeight, fonts);
            }
            finally
            {
                // Reset in finally so that an exception during restore does not leave recording
                // switched off.
                _isRestoringFromHistory = false;
            }
        }

        private bool NavigationWillChange(RallezoMemento target)
        {
            var currentFileId = _filesContext.SelectedFile?.Id;
            var currentPageIndex = _filesContext.PageIndex;
            return target.Files.SelectedFileId != currentFileId || target.Files.PageIndex != currentPageIndex;
        }

        private void TrackCanvasObject(ICanvasObject obj)
        {
            if (_objectSubscriptions.ContainsKey(obj))
                return;

            // Objects that are not ReactiveObject expose no Changing stream, so they are never
            // tracked.
            if (obj is not ReactiveObject reactive)
                return;

            var subscription = reactive.Changing
                .Where(args => ShouldTrackProperty(args.PropertyName, args.Sender))
                .ObserveOn(Scheduler.Immediate)
                .Subscribe(_ => OnCanvasObjectPropertyChanging());

            _objectSubscriptions[obj] = subscription;
        }

        private static bool ShouldTrackProperty(string? propertyName, IReactiveObject sender)
        {
            if (string.IsNullOrEmpty(propertyName))
                return false;

            // The applier rewrites the Text of these three types for each file and page, so those
            // changes are not user edits.
            if (sender is PartInstrumentsCanvasObject or WorkDetailsCanvasObject or PartNumbersCanvasObject
                && propertyName == nameof(ITextCanvasObject.Text))
                return false;

            return !IgnoredPropertiesForHistory.Contains(propertyName);
        }

        private void OnCanvasObjectPropertyChanging()
        {
            // Changes that happen while a memento is being applied, or during a transform session,
            // do not push anything and do not start or extend a burst.
            if (_isRestoringFromHistory || _isInTransformSession)
                return;

            if (!_isInPropertyEditBurst)
            {
                PushHistory();
                _isInPropertyEditBurst = true;
            }

            _propertyEditBurstReset?.Dispose();
            // The flag is cleared on the main-thread scheduler once 300 ms pass with no further
            // change.
            _propertyEditBurstReset = Observable.Timer(PropertyEditBurstTimeout)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => _isInPropertyEditBurst = false);
        }

        private void UntrackCanvasObject(ICanvasObject obj)
        {
            if (_objectSubscriptions.TryGetValue(obj, out var subscription))
            {
                subscription.Dispose();
                _objectSubscriptions.Remove(obj);
            }
        }

        public void Dispose()
        {
            // Stops collection tracking first, then every object subscription and any pending
            // burst timer.
            _canvasObjectsTracking?.Dispose();
            foreach (var subscription in _objectSubscriptions.Values)
                subscription.Dispose();
            _objectSubscriptions.Clear();
            _propertyEditBurstReset?.Dispose();
        }
    }
}
