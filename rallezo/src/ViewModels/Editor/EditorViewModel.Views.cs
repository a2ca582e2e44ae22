/*
 * Drives the editor's page display and overlay visibility. A derived flag controls when frame
 * selection is visible. One subscription redraws the background page whenever the shown file and
 * page change. A second subscription reruns each time the canvas object collection changes: it
 * works out which overlays are visible for the selected file and page, and it refreshes their part
 * number, instrument and work-detail text. Per-refresh watches live in a SerialDisposable, so each
 * rerun disposes the previous set. Draw renders asynchronously and accepts only images that still
 * belong to the current page.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Media.Imaging;
using DynamicData;
using rallezo.Domain.Entities;
using rallezo.Services.Editor;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Utilities;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.ViewModels.Pages;
using ReactiveUI;

namespace rallezo.ViewModels.Editor
{
    public partial class EditorViewModel : ViewModelBase, IActivatableViewModel
    {
        private void InitViews()
        {
            // True in Select mode or whenever frames or page ranges are shown. For example, a
            // different mode with ShowFrames false and ShowPageRanges true still yields true.
            _framesSelectionVisible = this
                .WhenAnyValue(x => x.SelectionMode, x => x.ShowFrames, x => x.ShowPageRanges)
                .Select(x => x.Item1 == SelectionMode.ObjectSelect || x.Item2 || x.Item3)
                .ToUiProperty(this, x => x.FramesSelectionVisible);

            this.WhenActivated(disposables =>
            {
                // Starts true on every activation, so only the first shown-page emission after
                // activation may skip a redraw. All later emissions always draw.
                bool isShownAgain = true;
                // Assigning a new Disposable disposes the previous one, so only the latest
                // refresh's watches stay alive. It is disposed when the view deactivates.
                SerialDisposable shownPageWatches = new();
                shownPageWatches.DisposeWith(disposables);

                ShownPageChanges
                    .Subscribe(fileAndPage =>
                    {
                        FileModel? file = fileAndPage.Item1;
                        int pageNumber = fileAndPage.Item2;
                        // The flag is read and then cleared before any early return, so a file
                        // whose saved objects are still pending also consumes the first-emission
                        // skip.
                        bool wasShownAgain = isShownAgain;
                        isShownAgain = false;
                        // While the file's saved object ids are still unread, the read starts
                        // without being awaited and this emission draws nothing.
                        if (IsAwaitingSavedObjects(file))
                        {
                            _awaitingSavedObjectsOf = file;
                            IsAwaitingSavedObjectsRead = true;
                            ReadSavedObjectIdsAheadAsync(file!);
                            return;
                        }
                        _awaitingSavedObjectsOf = null;
                        IsAwaitingSavedObjectsRead = false;
                        // From here on, file and its PageModels are assumed non-null, and
                        // pageNumber is used directly as an index.
                        PageModel pageModel = file!.PageModels![pageNumber];
                        PageImageRequest pageRequest = new PageImageRequest(4d, HiddenObjectIdsFor(file));
                        PageDrawnFrom drawnFrom = PageDrawnFrom.Now(file, pageModel, pageNumber, pageRequest);
                        // A redundant draw is skipped only on the first emission after activation,
                        // when the same source is already drawn or still drawing.
                        if (wasShownAgain)
                        {
                            if (IsDrawnFrom(drawnFrom) || IsBeingDrawnFrom(drawnFrom))
                            {
                                return;
                            }
                        }
                        Draw(file, pageNumber, pageModel, pageRequest, drawnFrom);
                    })
                    .DisposeWith(disposables);

                // Each collection change becomes a snapshot of the selected file's page number,
                // page count and full name, or null when nothing is selected.
                CanvasContext.CanvasObjects.ToObservableChangeSet()
                    .Select(_ => _filesContext.SelectedFile)
                    .Select(selected => selected == null ? null : new { selected.PageNumber, selected.NumPages, selected.FullFileName })
                    .Subscribe(async file =>
                    {
                        // Replacing the serial disposable drops the previous refresh's
                        // subscriptions, so their closures over an older file stop changing
                        // visibility.
                        CompositeDisposable pageWatches = new();
                        shownPageWatches.Disposable = pageWatches;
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
                                            pnCanvasObject.SetText(partNumber, totalNumParts, items.Item2, "");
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
            });
        }

        private void Draw(FileModel? file, int pageNumber, PageModel pageModel, PageImageRequest? pageRequest,
            PageDrawnFrom drawnFrom)
        {
            // The old page and bitmap are captured before StartDrawing, so they can be released
            // once the new image is accepted.
            PageViewModel? oldPage = CurrentPage;
            Bitmap? oldEditorBackgroundImage = BackgroundImage;
            PageViewModel page = StartDrawing(pageModel.PageRenditionParameters, pageRequest);
            page.LoadImageCommand.Execute().Subscribe(image =>
            {
                // Drawing is ended on both the success and error paths.
                EndDrawing(page);
                // Stale results, for pages that are no longer current, fall through without
                // replacing the background.
                if (PageViewModel.IsToBeShown(image, page, CurrentPage))
                {
                    BackgroundImage = image;
                    // Records what is on screen, which the first-emission skip compares against on
                    // re-show.
                    _drawn = (page, drawnFrom);
                    CanvasWidth = page.PageModel.Width;
                    CanvasHeight = page.PageModel.Height;

                    // The old resources are released only after the new image is in place, and the
                    // bitmap release is deferred.
                    oldPage?.Dispose();
                    BitmapRelease.Later(oldEditorBackgroundImage);
                }
                else if (image == null && page.FailedWhileDrawnAhead && _isShown && page == CurrentPage)
                {
                    (PDFFileModel, int, PageModel, PageImageRequest, PageDrawnFrom)? now = PageNow();
                    // A failed drawn-ahead render of the still-current page is retried from the
                    // present state. PageNow returning null means there is nothing to draw.
                    if (now != null)
                    {
                        Draw(now.Value.Item1, now.Value.Item2, now.Value.Item3, now.Value.Item4, now.Value.Item5);
                    }
                }
            }, _ =>
            {
                // On error the previous background stays as it is.
                EndDrawing(page);
            });
        }
    }
}
