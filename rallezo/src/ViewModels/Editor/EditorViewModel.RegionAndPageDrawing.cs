/*
 * Keeps the state behind one page editor: the selected region and the page image drawn under it.
 * The selection is a box (Left, Top, Width, Height) plus an optional outline kept relative to that
 * box. Every outline edit reads RegionPageOutline, changes it through FreeformGeometry and writes
 * it back with SetRegionPageOutline, which measures the box again. Drawing starts from a PageNow
 * snapshot and goes through Draw, which records the page in _drawing until its image arrives and
 * then moves it to _drawn. When the image arrives, Draw swaps BackgroundImage and lets the old
 * page and bitmap go. Saved object ids are read on a background thread, and a page waiting for
 * them is remembered in _awaitingSavedObjectsOf until the read finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using rallezo.Domain.Entities;
using rallezo.Services.Editor;
using rallezo.Services.Editor.SavedObjects;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Settings;
using rallezo.Utilities;
using rallezo.ViewModels.Pages;
using ReactiveUI;
using Polyline = System.Collections.Generic.IReadOnlyList<rallezo.Services.Editor.LinePoint>;

namespace rallezo.ViewModels.Editor
{
    /// <summary>
    /// View model for the editor view.
    /// </summary>
    public partial class EditorViewModel : ViewModelBase, IActivatableViewModel
    {
        /// <summary>
        /// Rectangle selection on page of this file.
        /// All edits in the editable canvas happen on one page, so the selection is in coordinates of this file.
        /// </summary>
        public double SelectedRegionLeft
        {
            // The box is in canvas units, which are taken from the page model's size; MoveRegionBy
            // keeps Left between 0 and CanvasWidth minus Width.
            get => _selectedRegionLeft;
            set => this.RaiseAndSetIfChanged(ref _selectedRegionLeft, value);
        }
        public double SelectedRegionTop
        {
            get => _selectedRegionTop;
            set => this.RaiseAndSetIfChanged(ref _selectedRegionTop, value);
        }
        public double SelectedRegionWidth
        {
            get => _selectedRegionWidth;
            set => this.RaiseAndSetIfChanged(ref _selectedRegionWidth, value);
        }
        public double SelectedRegionHeight
        {
            get => _selectedRegionHeight;
            set => this.RaiseAndSetIfChanged(ref _selectedRegionHeight, value);
        }

        /// <summary>
        ///     The rectangle and the lasso are two ways of drawing the same selection, switched from the header buttons.
        /// </summary>
        public bool IsRectangleRegionSelectMode
        {
            // True only in Region mode with the lasso flag off. Setting it to false changes
            // nothing; ChooseRegionTool then only raises the two properties again.
            get => SelectionMode == SelectionMode.RegionSelect && !_isLassoSelect;
            set => ChooseRegionTool(value, lasso: false);
        }
        public bool IsLassoRegionSelectMode
        {
            get => SelectionMode == SelectionMode.RegionSelect && _isLassoSelect;
            set => ChooseRegionTool(value, lasso: true);
        }
        /// <summary>
        /// When chosen is false nothing is changed, so unticking a tool does not leave the editor
        /// without one.
        /// </summary>
        private void ChooseRegionTool(bool chosen, bool lasso)
        {
            //  Choosing the tool someone is already using does nothing, and choosing one makes the other pass.
            if (chosen && (SelectionMode != SelectionMode.RegionSelect || _isLassoSelect != lasso))
            {
                // The old selection is cleared before the flag flips, so a rectangle drawn earlier
                // does not carry over as the box of a lasso selection, and point editing is turned
                // off with it.
                ClearRegion();
                _isLassoSelect = lasso;
                SelectionMode = SelectionMode.RegionSelect;
            }
            // Raised on every call, even when nothing changed, so two-way bound toggle buttons
            // read the real mode back after being unticked.
            this.RaisePropertyChanged(nameof(IsRectangleRegionSelectMode));
            this.RaisePropertyChanged(nameof(IsLassoRegionSelectMode));
        }

        /// <summary>
        /// Selection made with the lasso tool, as rings of points relative to the box around them.
        /// The rectangle above is the box around these.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<LinePoint>> SelectedRegionOutline
        {
            get => _selectedRegionOutline;
            private set
            {
                this.RaiseAndSetIfChanged(ref _selectedRegionOutline, value);
                // IsLassoRegion is computed from the outline and has no setter of its own, so its
                // change has to be announced here.
                this.RaisePropertyChanged(nameof(IsLassoRegion));
            }
        }
        /// <summary>
        /// Whether the selection has a freeform outline rather than being only the box.
        /// </summary>
        public bool IsLassoRegion => SelectedRegionOutline.Count > 0;

        /// <summary>
        /// Whether picking in the region moves the points themselves instead of moving the region.
        /// </summary>
        public bool IsEditingRegionPoints
        {
            get => _isEditingRegionPoints;
            set
            {
                // Point editing can only be on for a selection with an outline. Asking for it on a
                // rectangle-only selection stores false instead.
                var editing = value && IsLassoRegion;
                // Returning early keeps the picked point when the value does not actually change.
                if (_isEditingRegionPoints == editing)
                {
                    return;
                }
                this.RaiseAndSetIfChanged(ref _isEditingRegionPoints, editing);
                // A picked point's ring and index belong to the editing session that found them,
                // so every switch drops the pick.
                SelectedRegionPoint = null;
            }
        }
        /// <summary>
        /// The region point most recently picked, as its ring and its index.
        /// </summary>
        public (int Ring, int Index)? SelectedRegionPoint
        {
            get => _selectedRegionPoint;
            set => this.RaiseAndSetIfChanged(ref _selectedRegionPoint, value);
        }
        /// <summary>
        /// The regions in their position on the page of the file, which is how everything downstream speaks of them.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<LinePoint>> RegionPageOutline
        {
            get
            {
                // The outline goes through ToBox with the current width and height, and each point
                // is then shifted by Left and Top. With the box at (10, 20), a ToBox point at (5,
                // 5) becomes (15, 25) on the page. The list is rebuilt on every get, so callers
                // that need it more than once keep it in a local.
                var width = SelectedRegionWidth;
                var height = SelectedRegionHeight;
                var left = SelectedRegionLeft;
                var top = SelectedRegionTop;
                return FreeformGeometry.ToBox(SelectedRegionOutline, width, height)
                    .Select(ring => (IReadOnlyList<LinePoint>)ring.Select(point => new LinePoint(point.X + left, point.Y + top)).ToList())
                    .ToList();
            }
        }

        /// <summary>
        /// The selection as it is at that moment, so that we can go back to it later.
        /// </summary>
        public RegionState SaveRegion() =>
            new(SelectedRegionLeft, SelectedRegionTop, SelectedRegionWidth, SelectedRegionHeight, SelectedRegionOutline);
        /// <summary>
        /// Puts a selection back the way it was saved.
        /// </summary>
        public void RestoreRegion(RegionState region)
        {
            // Point editing is turned off first, which also clears the picked point, before the
            // outline that point indexed into is replaced.
            IsEditingRegionPoints = false;
            SelectedRegionLeft = region.Left;
            SelectedRegionTop = region.Top;
            SelectedRegionWidth = region.Width;
            SelectedRegionHeight = region.Height;
            SelectedRegionOutline = region.Outline;
        }
        /// <summary>
        /// Clears any selected area.
        /// </summary>
        public void ClearRegion()
        {
            // Same order as RestoreRegion: editing and the picked point go before the outline is
            // emptied. An empty outline makes IsLassoRegion false.
            IsEditingRegionPoints = false;
            SelectedRegionOutline = [];
            SelectedRegionWidth = 0;
            SelectedRegionHeight = 0;
            SelectedRegionLeft = 0;
            SelectedRegionTop = 0;
        }
        /// <summary>
        /// Sets the selection from an outline as it stands on the page, with the box around it measured from it.
        /// </summary>
        public void SetRegionPageOutline(IReadOnlyList<IReadOnlyList<LinePoint>> rings)
        {
            // FromPage measures the box from the page points and returns the outline relative to
            // it. Dragging a point past the right edge of the box therefore widens Width instead
            // of leaving the point outside. Point editing and the picked point are left as they
            // are, so point edits can continue across calls.
            var (left, top, width, height, outline) = FreeformGeometry.FromPage(rings);
            SelectedRegionLeft = left;
            SelectedRegionTop = top;
            SelectedRegionWidth = width;
            SelectedRegionHeight = height;
            SelectedRegionOutline = outline;
        }
        /// <summary>
        /// Turns a path dragged with the lasso into the selection, so that what is enclosed and not what the box
        /// around it encloses is what the mask follows.
        /// </summary>
        public bool SelectLassoRegion(IReadOnlyList<LinePoint> path)
        {
            // Points are clamped into the canvas before the shape is built. A drag that leaves the
            // canvas at x = -30 gives points at x = 0, so the selection never extends off the
            // page.
            path = [.. path.Select(point => new LinePoint(Math.Clamp(point.X, 0, CanvasWidth), Math.Clamp(point.Y, 0, CanvasHeight)))];
            // When FromDrawing gives no shape, the whole selection is cleared and false tells the
            // caller that nothing is selected.
            if (FreeformGeometry.FromDrawing(path, 0.5) is not var (left, top, width, height, outline))
            {
                ClearRegion();
                return false;
            }
            // Turned off while the old outline still stands, so no picked point survives into the
            // new shape.
            IsEditingRegionPoints = false;
            // The drawn shape is placed on the page the same way RegionPageOutline does it, then
            // fed back through SetRegionPageOutline. The box is thus measured by FromPage, as it
            // is for every other edit.
            SetRegionPageOutline(FreeformGeometry.ToBox(outline, width, height)
                .Select(ring => (IReadOnlyList<LinePoint>)ring.Select(point => new LinePoint(point.X + left, point.Y + top)).ToList())
                .ToList());
            return true;
        }
        /// <summary>
        /// Whether clicking here is on the region, and so means dragging the region about rather than drawing a new one.
        /// </summary>
        public bool IsInsideLassoRegion(double x, double y)
        {
            // A rectangle-only selection has no outline and never counts as a hit here.
            if (!IsLassoRegion)
            {
                return false;
            }
            var point = new LinePoint(x, y);
            // Built once and used for both tests, because each read of RegionPageOutline rebuilds
            // the whole list.
            var outline = RegionPageOutline;
            // A press inside the outline or within 4 units of its line counts as a hit, so
            // grabbing the region just outside its edge still works.
            return FreeformGeometry.Contains(outline, point) || FreeformGeometry.DistanceToOutline(outline, point) <= 4;
        }
        /// <summary>
        /// Moves the region without changing its shape, so that it can be nudged into place instead of formed again.
        /// </summary>
        public void MoveRegionBy(double dx, double dy)
        {
            // Left stays between 0 and CanvasWidth minus Width. With a canvas of 600, a width of
            // 200, Left at 350 and dx 100, the result is 450, clamped to 400. Math.Max keeps the
            // upper bound at least 0 when the region is wider than the canvas; otherwise
            // Math.Clamp would throw because its minimum would exceed its maximum.
            SelectedRegionLeft = Math.Clamp(SelectedRegionLeft + dx, 0, Math.Max(0, CanvasWidth - SelectedRegionWidth));
            SelectedRegionTop = Math.Clamp(SelectedRegionTop + dy, 0, Math.Max(0, CanvasHeight - SelectedRegionHeight));
        }
        /// <summary>
        /// The region point under the pointer, if there is one and points are being edited at all.
        /// </summary>
        public (int Ring, int Index)? GetClickedRegionPoint(double x, double y) =>
            IsEditingRegionPoints ? FreeformGeometry.NearestPoint(RegionPageOutline, new LinePoint(x, y), 5) : null;
        /// <summary>
        /// Moves a picked point to where the pointer now is, kept on the page.
        /// </summary>
        public void MoveRegionPoint(int ring, int index, double x, double y)
        {
            //  Points are kept on the page rather than being dragged off it.
            x = Math.Clamp(x, 0, CanvasWidth);
            y = Math.Clamp(y, 0, CanvasHeight);
            // The move goes through SetRegionPageOutline, so dragging an outermost point also
            // changes Left, Top, Width or Height.
            SetRegionPageOutline(FreeformGeometry.WithPointMoved(RegionPageOutline, ring, index, new LinePoint(x, y)));
        }
        /// <summary>
        /// Inserts a new point on the edge under the pointer, or returns null when there is no edge near
        /// enough to put one in.
        /// </summary>
        public (int Ring, int Index)? InsertRegionPointAt(double x, double y)
        {
            // Nothing is inserted unless point editing is on and NearestEdge finds an edge, which
            // it reports as a ring, an index and a position on the page.
            if (!IsEditingRegionPoints
                || FreeformGeometry.NearestEdge(RegionPageOutline, new LinePoint(x, y), 4) is not var (ring, index, position))
            {
                return null;
            }
            // The new point goes in after the given index, which is why the pick below is index +
            // 1.
            SetRegionPageOutline(FreeformGeometry.WithPointInserted(RegionPageOutline, ring, index, position));
            // On an edge from point 3 to point 4 of ring 0, the new point becomes (0, 4) and the
            // old fourth point moves to index 5.
            SelectedRegionPoint = (ring, index + 1);
            return SelectedRegionPoint;
        }
        /// <summary>
        /// Takes the selected region point out of its lines, or does nothing when it has no selected point or the
        /// lines it is in would be left with no line at all.
        /// </summary>
        public bool RemoveSelectedRegionPoint()
        {
            // WithPointRemoved gives null when the removal is refused. The outline and the picked
            // point are then left unchanged.
            if (SelectedRegionPoint is not var (ring, index)
                || FreeformGeometry.WithPointRemoved(RegionPageOutline, ring, index) is not { } outline)
            {
                return false;
            }
            SetRegionPageOutline(outline);
            // The pick is dropped because its index no longer names the removed point and may now
            // name another one or none.
            SelectedRegionPoint = null;
            return true;
        }
        /// <summary>
        /// Moves the selected region point by the given amount.
        /// </summary>
        public bool NudgeSelectedRegionPoint(double dx, double dy)
        {
            if (SelectedRegionPoint is not var (ring, index))
            {
                return false;
            }
            // Reads the page position of the point and adds the offset. MoveRegionPoint clamps the
            // sum, so nudging a point at x = 0 to the left keeps it at 0 and still returns true.
            var point = RegionPageOutline[ring][index];
            MoveRegionPoint(ring, index, point.X + dx, point.Y + dy);
            return true;
        }

        /// <summary>
        /// Gets whether the properties are open.
        /// </summary>
        public bool IsPropertiesOpen
        {
            get => _isPropertiesOpen;
            set => this.RaiseAndSetIfChanged(ref _isPropertiesOpen, value);
        }
        /// <summary>
        /// Observable for the toggle properties button icon
        /// </summary>
        public IObservable<string> TogglePropertiesButtonIconObservable { get; }
        /// <summary>
        /// Command to toggle the properties open or closed
        /// </summary>
        public ICommand TogglePropertiesOpenCommand { get; }
        /// <summary>
        /// Toggles the properties
        /// </summary>
        private void TogglePropertiesOpen() => IsPropertiesOpen = !IsPropertiesOpen;

        /// <summary>
        /// Gets or sets the width of the main canvas.
        /// Inherited from the page.
        /// </summary>
        public double CanvasWidth
        {
            // Set from the page model's width when a drawn image arrives, and used as the upper
            // bound of every clamp on the selection.
            get => _canvasWidth;
            set => this.RaiseAndSetIfChanged(ref _canvasWidth, value);
        }
        /// <summary>
        /// Gets or sets the height of the main canvas.
        /// Inherited from the page.
        /// </summary>
        public double CanvasHeight
        {
            get => _canvasHeight;
            set => this.RaiseAndSetIfChanged(ref _canvasHeight, value);
        }
        /// <summary>
        /// Gets or sets the background image for the main canvas.
        /// Inherited from the page.
        /// </summary>
        public Bitmap BackgroundImage
        {
            get => _backgroundImage;
            set => this.RaiseAndSetIfChanged(ref _backgroundImage, value);
        }
        /// <summary>
        /// Whether this editor keeps its page drawn ahead while it is not shown.
        /// </summary>
        public bool KeepsPageWhileAway { get; set; }
        /// <summary>
        /// Tracks the drawing of the pages being shown.
        /// </summary>
        public ShownPagesDrawing? ShownPagesDrawing { get; set; }

        /// <summary>
        /// Whether the page is drawn ahead while the editor is not shown.
        /// </summary>
        private bool DrawsAhead => KeepsPageWhileAway && _shownSinceSignIn && !_isShown;

        /// <summary>
        /// Whether the page drawn now is the one of this now.
        /// </summary>
        private bool IsDrawnFrom(PageDrawnFrom now) =>
            _drawn is var (page, drawnFrom) && ReferenceEquals(page, CurrentPage) && BackgroundImage is not null && drawnFrom.IsSameAs(now);
        /// <summary>
        /// Whether the page being drawn now is the one of this now, and so already on its way.
        /// </summary>
        private bool IsBeingDrawnFrom(PageDrawnFrom now) =>
            _drawing is var (page, drawnFrom, _) && ReferenceEquals(page, CurrentPage) && drawnFrom.IsSameAs(now);

        /// <summary>
        /// The page, given all of what decides what it looks like, of this now.
        /// </summary>
        private (PDFFileModel Pdf, int PageIndex, PageModel PageModel, PageImageRequest Request, PageDrawnFrom DrawnFrom)? PageNow()
        {
            // Returns null when the selected file is not a PDFFileModel or the page index is
            // outside 0 to NumPages - 1. With 3 pages, an index of 3 gives null.
            var pageIndex = _filesContext.PageIndex;
            if (_filesContext.SelectedFile is not PDFFileModel pdfFile
                || pageIndex < 0
                || pageIndex >= pdfFile.NumPages)
            {
                return null;
            }
            var pageModel = pdfFile.PageModels[pageIndex];
            // The hidden object ids go into the request, and the request goes into
            // PageDrawnFrom.Now together with the file, page model and index. Drawn and
            // in-progress pages are later compared against that value with IsSameAs.
            var hiddenObjectIds = HiddenObjectIdsFor(pdfFile);
            var request = new PageImageRequest(_renderScale, hiddenObjectIds);
            return (pdfFile, pageIndex, pageModel, request, PageDrawnFrom.Now(pdfFile, pageModel, pageIndex, request));
        }
        /// <summary>
        /// Whether the page on screen now is the one of this now.
        /// </summary>
        private bool IsKeptAsDrawnNow()
        {
            // Returns false while the selected file still waits for saved objects. Otherwise it
            // returns true when either the finished drawing or the one in progress matches the
            // current snapshot. Both checks also require the recorded page to be CurrentPage
            // itself.
            if (_filesContext.SelectedFile is not { } selectedFile
                    || IsAwaitingSavedObjects(selectedFile)
                || PageNow() is not var (_, _, _, _, drawnFrom))
            {
                return false;
            }
            return IsDrawnFrom(drawnFrom) || IsBeingDrawnFrom(drawnFrom);
        }
        /// <summary>
        /// Draws the current page if it is one worth drawing ahead and is not drawn or being drawn already.
        /// A file still waiting for its saved objects is recorded instead, and its saved objects are read ahead.
        /// </summary>
        private void DrawAhead()
        {
            // Acts only when the editor keeps its page while away, has been shown since sign-in
            // and is hidden right now.
            if (DrawsAhead)
            {
                if (PageNow() is not var (pdfFile, pageIndex, pageModel, request, drawnFrom))
                {
                    return;
                }
                // The waiting file is remembered so that the completion of the read can trigger a
                // redraw. The read's task is not awaited here.
                if (IsAwaitingSavedObjects(pdfFile))
                {
                    _awaitingSavedObjectsOf = pdfFile;
                    ReadSavedObjectIdsAheadAsync(pdfFile);
                    return;
                }
                // Cleared so that a read finishing later for some other file does not count as the
                // one this page waited on.
                _awaitingSavedObjectsOf = null;
                // Prevents a second drawing of a page that is already on screen or already on its
                // way.
                if (IsDrawnFrom(drawnFrom) || IsBeingDrawnFrom(drawnFrom))
                {
                    return;
                }
                Draw(pdfFile, pageIndex, pageModel, request, drawnFrom);
            }
        }
        /// <summary>
        /// Draws the file given, which is this now at the time of asking.
        /// </summary>
        private void Draw(IFile fileModel, int pageIndex, PageModel pageModel, PageImageRequest request, PageDrawnFrom drawnFrom)
        {
            // The old page stays current on screen until the new image arrives, and is disposed
            // then. A drawing that ends without an image shown disposes it only when its image is
            // not the one on screen.
            var oldPage = CurrentPage;
            //  Kept until this image, if any, has been replaced and this page stops drawing with it.
            var oldEditorBackgroundImage = BackgroundImage;
            // A fresh PageViewModel is made for every drawing. The service provider supplies its
            // services, and the file and indexed page model are passed in directly.
            var page = ActivatorUtilities.CreateInstance<PageViewModel>(_serviceProvider, fileModel, new PageModelWithIndex(pageModel, pageIndex));
            CurrentPage = page;
            // A new drawing cancels a release that was deferred until the editor is hidden.
            _releaseWhenHidden = false;
            var awaitingShown = new SerialDisposable();
            // Marks drawings started while hidden, which is what FailedWhileDrawnAhead refers to
            // when the result comes back.
            page.IsDrawnAhead = !_isShown;
            if (_isShown)
            {
                // Only a drawing started while shown is registered with ShownPagesDrawing. Finally
                // disposes the registration whether the load completes, errors or is empty. With
                // no ShownPagesDrawing nothing is registered.
                awaitingShown.Disposable = ShownPagesDrawing?.Drawing();
            }
            // Recorded before the load starts, so a DrawAhead call made meanwhile sees it through
            // IsBeingDrawnFrom and starts nothing more.
            _drawing = (page, drawnFrom, awaitingShown);
            // EndDrawing clears _drawing only when it still names this page. A late result or
            // error from an older drawing therefore leaves the record of a newer one in place. An
            // error changes nothing else.
            page.LoadImageCommand.Execute(request)
                .Finally(awaitingShown.Dispose)
                .Subscribe(image =>
                {
                    //  However this ends there is no longer a drawing to expect.
                    EndDrawing(page);
                    //  Nothing is drawn if this page is no longer the one wanted or the drawing came back empty.
                    if (!PageViewModel.IsToBeShown(image, page, CurrentPage))
                    {
                        //  A page that failed while drawn ahead is drawn again now that it is shown.
                        if (image is null && page.FailedWhileDrawnAhead && _isShown && ReferenceEquals(page, CurrentPage)
                            && PageNow() is var (rePdf, rePageIndex, rePageModel, reRequest, reDrawnFrom))
                        {
                            // The redraw uses a new PageNow snapshot, not the first request, so it
                            // matches whatever is current at that moment.
                            Draw(rePdf, rePageIndex, rePageModel, reRequest, reDrawnFrom);
                        }
                        if (!ReferenceEquals(oldPage, _drawn?.Item1)) oldPage?.Dispose();
                        return;
                    }
                    // Everything recorded here belongs to the new page: the image, the _drawn
                    // record and the canvas size taken from the page model.
                    BackgroundImage = image;
                    _drawn = (page, drawnFrom);
                    CanvasWidth = page.PageModel.Width;
                    CanvasHeight = page.PageModel.Height;
                    // The old page and bitmap are let go only after BackgroundImage already points
                    // at the new image.
                    oldPage?.Dispose();
                    BitmapRelease.Later(oldEditorBackgroundImage);
                }, _ =>
                {
                    EndDrawing(page);
                    if (!ReferenceEquals(oldPage, _drawn?.Item1)) oldPage?.Dispose();
                });
        }

        /// <summary>
        /// Turns the drawing off if this page still is the one being drawn.
        /// </summary>
        private void EndDrawing(PageViewModel page) => _drawing = _drawing is var (drawnPage, _, _) && ReferenceEquals(drawnPage, page) ? null : _drawing;

        /// <summary>
        /// Lets go of the page because the file has been left and may no longer be someone's to edit.
        /// </summary>
        public void ReleaseKeptPage()
        {
            //  Whether to go on with the page does not survive the sign in it belonged to, and must not be
            //  taken over by the one after it when the next one comes around to this file.
            _shownSinceSignIn = false;
            // Cleared first, so that DrawsAhead is false and DrawAhead draws nothing until the
            // editor is shown again.
            LetGoOfKeptPage();
        }
        /// <summary>
        /// Lets go of the page, which runs until the editor is no longer being shown if that is still its job.
        /// </summary>
        private void LetGoOfKeptPage()
        {
            // While shown, the page stays and the release waits for the flag. Draw clears the flag
            // again, and LetGoOfPage clears it once the release happens.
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
        /// Lets the page go, so that the drawing of it can end and the image let fall with it once the last of
        /// what holds on to it is clear of it.
        /// </summary>
        private void LetGoOfPage()
        {
            // The view stops pointing at the image before the bitmap is handed to
            // BitmapRelease.Later.
            var oldEditorBackgroundImage = BackgroundImage;
            BackgroundImage = null;
            CurrentPage?.Dispose();
            CurrentPage = null;
            // Both records are cleared, so the next DrawAhead finds nothing drawn and starts over.
            _drawn = null;
            _drawing = null;
            _releaseWhenHidden = false;
            BitmapRelease.Later(oldEditorBackgroundImage);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The two subscriptions are disposed before the page and its image are let go.
                _filesChanged.Dispose();
                _drawAhead.Dispose();
                LetGoOfPage();
            }
            base.Dispose(disposing);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => this.RaiseAndSetIfChanged(ref _isLoading, value);
        }

        /// <summary>
        /// Whether the editor waits for the saved objects of a file to be read before drawing it.
        /// </summary>
        public bool WaitsForSavedObjects { get; set; }
        /// <summary>
        /// Whether the saved objects of this file are being read, so that the canvases wait instead of
        /// creating objects that the objects coming are then keeping away from.
        /// </summary>
        public bool IsAwaitingSavedObjectsRead
        {
            get => _isAwaitingSavedObjectsRead;
            private set => this.RaiseAndSetIfChanged(ref _isAwaitingSavedObjectsRead, value);
        }
        /// <summary>
        /// Whether this file has saved objects worth waiting on that have not been read yet.
        /// </summary>
        private bool IsAwaitingSavedObjects(IFile file)
        {
            // True only when the editor waits at all, and the file is ticked or unticked files are
            // shown too. Neither the shared CanvasContext.RecoveredObjectIds nor this editor's
            // read-ahead map may hold the file yet. With ShowsTickedFilesOnly set and the file
            // unticked, nothing is awaited.
            return WaitsForSavedObjects
                && (!ShowsTickedFilesOnly || file.IsSelected)
                //  Once one canvas has read a file, every other canvas of it is spared the waiting instead of all
                //  reading it again themselves.
                && !CanvasContext.RecoveredObjectIds.ContainsKey(file)
                && !_savedIdsReadAhead.ContainsKey(file);
        }
        /// <summary>
        /// Reads the ids of the objects saved for a whole file in the background, so that a canvas being
        /// prepared can find out the ids to keep away from without waiting for the database on its own thread.
        /// </summary>
        public async Task ReadSavedObjectIdsAheadAsync(IFile file)
        {
            //  Only one read of a given file runs at a time.
            lock (_readingAhead) if (!_readingAhead.Add(file)) return;

            // An entry in the read-ahead map, even an empty set, ends the waiting for that file in
            // IsAwaitingSavedObjects.
            IReadOnlySet<Guid> ids;
            try
            {
                // The read and recovery run on the thread pool, and only the ids recovered for
                // this file are kept.
                ids = await Task.Run(() =>
                    SavedCanvasObjectsRecovery.Recover([ReadSavedObjects(file, null)], false, new HashSet<Guid>(), null)
                        .RecoveredIds.GetValueOrDefault(file)
                    //  Returned even when there was nothing, so that a completed read can be told apart from
                    //  one not done yet.
                    ?? new HashSet<Guid>());
            }
            catch (Exception)
            {
                // A failed read is stored as an empty set, so the page is drawn afterwards instead
                // of waiting forever.
                ids = new HashSet<Guid>();
            }
            finally
            {
                // Released in finally so a failed read does not block later reads of the file. A
                // second call made while a read runs returns at once without waiting for it.
                lock (_readingAhead) _readingAhead.Remove(file);
            }

            // The result is stored on the UI thread, where DrawAhead reads the map. The map is
            // replaced with the value SetItem returns.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _savedIdsReadAhead = _savedIdsReadAhead.SetItem(file, ids);
                //  A page waiting on these is drawn again.
                if (ReferenceEquals(_awaitingSavedObjectsOf, file))
                {
                    // Cleared before the version is bumped, so a second completion for the same
                    // file bumps nothing.
                    _awaitingSavedObjectsOf = null;
                    RecoveredObjectsVersion++;
                }
            });
        }

        /// <summary>
        /// Whether the saved objects it shows are limited to the files that are ticked in the files view.
        /// </summary>
        public bool ShowsTickedFilesOnly { get; set; } = true;
    }
}
