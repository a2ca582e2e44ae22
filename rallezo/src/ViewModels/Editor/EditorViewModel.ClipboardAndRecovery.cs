/*
 * Editor commands for finishing freeform lines, deleting objects, copying, cutting and pasting
 * objects and page regions as clipboard JSON, refreshing work and instrument text, and loading
 * each file's saved objects. Every command that changes the canvas pushes a history step on
 * HistoryContext first and then changes CanvasContext. Recovery reads saved objects on a worker
 * thread, one call at a time behind _recovering, and then applies them on the UI thread.
 * RecoveredObjectIds on CanvasContext is immutable and replaced whole, and RecoveredObjectsVersion
 * is raised when the shown file's hidden objects change or the file in _awaitingSavedObjectsOf
 * gets its entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using FluentAvalonia.Core;
using rallezo.Context;
using rallezo.Context.Canvas;
using rallezo.Context.History;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Extensions;
using rallezo.Infrastructure.Helpers;
using rallezo.Lang;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Editor.SavedObjects;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.Pdf;
using rallezo.Utilities;
using rallezo.ViewModels.Editor.CanvasObjects;
using rallezo.ViewModels.Pages;
using ReactiveUI;

namespace rallezo.ViewModels.Editor;

public partial class EditorViewModel : ViewModelBase, IActivatableViewModel
{
    /// <summary>
    /// Finishes the freeform line being drawn: builds the line from the points dragged
    /// out, records the history step and selects it.
    /// </summary>
    public async Task<FreeformLineCanvasObject> FinishFreeformLineDrawingAsync(
        IReadOnlyList<LinePoint> path)
    {
        // Drawing mode ends before any check, so it is cleared even when the method returns null:
        // when no line can be built, no PDF is selected, or the factory gives no freeform line.
        IsDrawingFreeform = false;
        if (FreeformLineGeometry.FromDrawing(
                FreeformCurve.Steady(path),
                1.5) is not { } line
            || _filesContext.SelectedFile is not PDFFileModel pdf
            || _canvasObjectFactory(CanvasObjectType.FreeformLine)
                is not FreeformLineCanvasObject freeformLine)
            return null;

        // The page size is read for the current page of the selected PDF before the object is
        // initialised with it.
        var pageSize = _pdfDrawingService.GetPageSize(pdf, _filesContext.PageIndex);

        await freeformLine.InitialiseAsync(
            pageSize.Width, pageSize.Height,
            _filesContext.PageIndex, pdf.FullFileName,
            FreeformTool == FreeformTool.Arrow,
            _isFreeformInPageTemplate);
        // ToBox gives points relative to the line's box, so each is shifted by the box position
        // back to page coordinates; a box point (3, 4) with position (100, 200) becomes (103,
        // 204).
        freeformLine.SetPagePath(
            FreeformLineGeometry
                .ToBox(line.Path, line.Width, line.Height)
                .Select(point =>
                    new LinePoint(point.X + line.X, point.Y + line.Y))
                .ToList());

        // The history step goes in before the object is added, the same order every change in this
        // class keeps.
        HistoryContext.PushHistory(HistoryDescription.AddObjects);
        AddCanvasObject(freeformLine);
        SelectCanvasObject(freeformLine);

        return freeformLine;
    }

    /// <summary>
    /// Besides adding, it sets SelectionMode to object selection, so adding always ends a region
    /// selection in progress and keeps the added object selected.
    /// </summary>
    public void AddCanvasObject(ICanvasObject canvasObject)
    {
        CanvasContext.AddCanvasObject(canvasObject);
        SelectionMode = SelectionMode.ObjectSelect;
    }

    public void AddCanvasObjects(IEnumerable<ICanvasObject> canvasObjects)
    {
        CanvasContext.AddCanvasObjects(canvasObjects);
        SelectionMode = SelectionMode.ObjectSelect;
    }

    /// <summary>
    /// When several cuts contain the point, the last in the canvas list wins; null when none does.
    /// </summary>
    public CutCanvasObject CutWithBackgroundAt(double x, double y) =>
        CanvasContext.CanvasObjects
            .OfType<CutCanvasObject>()
            .LastOrDefault(cut => cut.IsClickInsideBackground(x, y));

    public void SelectCanvasObject(ICanvasObject canvasObjectToSelect)
    {
        CanvasContext.SelectCanvasObject(canvasObjectToSelect);
    }

    /// <summary>
    /// Unlike DeleteSelectedCanvasObject, this does not test CanEditNow, so callers such as
    /// CutObjectAsync make that check themselves.
    /// </summary>
    public void DeleteCanvasObject(ICanvasObject canvasObject)
    {
        HistoryContext.PushHistory(HistoryDescription.DeleteObjects);
        CanvasContext.DeleteCanvasObject(canvasObject);
    }

    public void DeleteSelectedCanvasObject()
    {
        if (!CanEditNow) return;
        HistoryContext.PushHistory(HistoryDescription.DeleteObjects);
        CanvasContext.DeleteSelectedCanvasObject();
    }

    /// <summary>
    /// deleteWhenNotPermitted is handed on unchanged to CanvasContext.
    /// </summary>
    public void DeleteCanvasObjects(bool deleteWhenNotPermitted = false)
    {
        HistoryContext.PushHistory(HistoryDescription.DeleteObjects);
        CanvasContext.DeleteCanvasObjects(deleteWhenNotPermitted);
    }

    public void DeleteCanvasObjects(List<ICanvasObject> canvasObjectsToDelete)
    {
        HistoryContext.PushHistory(HistoryDescription.DeleteObjects);
        CanvasContext.DeleteCanvasObjects(canvasObjectsToDelete);
    }

    /// <summary>
    /// Nothing is copied without a selection; the creation method goes into the clipboard payload
    /// so PasteObjectAsync can offset copies and leave cuts in place.
    /// </summary>
    public async Task CopyObjectAsync(
        ClipboardMethod creationMethod = ClipboardMethod.Copy)
    {
        if (CanvasContext.SelectedCanvasObject is null) return;
        var model = CanvasContext.SelectedCanvasObject.ToModel();
        await CopyCanvasObjectModelAsync(model, creationMethod);
    }

    /// <summary>
    /// The captured rectangle becomes an image object anchored at its top-left, limited to the one
    /// page and the one file it came from; page 3 gives a page range built from [3].
    /// </summary>
    public async Task CopyRegionAsync(
        byte[] imageData,
        Rect captured,
        int pageNumber,
        string specifiedFullFileName,
        ClipboardMethod creationMethod = ClipboardMethod.Copy)
    {
        var imageModel = new ImageCanvasObjectModel
        {
            Id = Guid.NewGuid(),
            WidthPdfUnits = captured.Width,
            HeightPdfUnits = captured.Height,
            RelativeXPdfUnits = captured.Left,
            RelativeYPdfUnits = captured.Top,
            PositionAnchor = PageLocation.TopLeft,
            PagesToAddTo = PagesToAddTo.CurrentPage,
            SpecifiedPageRange = PageRangeHelper.GetPageRangeStringFromPageNumbers([pageNumber]),
            FileScope = FileScope.SingleFile,
            SpecifiedFullFileName = specifiedFullFileName,
            ImageData = imageData,
            ImageFileName = "",
            ImageContentType = ContentTypesUtility.GetMimeType(".png"),
        };

        await CopyCanvasObjectModelAsync(imageModel, creationMethod);
    }

    /// <summary>
    /// CanEditNow and the selection are checked again after the awaited copy, since either can
    /// change while it runs; only then is the object deleted.
    /// </summary>
    public async Task CutObjectAsync()
    {
        if (!CanEditNow) return;
        await CopyObjectAsync(ClipboardMethod.Cut);
        if (!CanEditNow || CanvasContext.SelectedCanvasObject is not { } objectCut)
            return;
        DeleteCanvasObject(objectCut);
    }

    public async Task CutRegionAsync(
        byte[] imageData,
        Rect captured,
        int pageNumber,
        int numPages,
        string specifiedFullFileName)
    {
        if (!CanEditNow) return;

        // The region is copied as a cut first, then deleted on the same page and file once the
        // copy has finished.
        await CopyRegionAsync(imageData, captured, pageNumber, specifiedFullFileName, ClipboardMethod.Cut);

        await AddAreaCoverForTextCanvasObject(pageNumber, specifiedFullFileName, numPages);
    }

    public async Task PasteObjectAsync(
        string json,
        int pageNumber,
        int numPages,
        string specifiedFullFileName)
    {
        if (!CanEditNow) return;

        // Text that is not valid JSON makes Deserialize throw; the JSON literal null gives a null
        // payload and the paste is dropped.
        var payload = JsonSerializer.Deserialize<ClipboardPayload>(json);

        if (payload is null) return;

        var model = payload.Item;

        // A fresh Id is given so the paste never shares an Id with the source or earlier pastes of
        // it.
        model.Id = Guid.NewGuid();

        // SpecifiedPageIndices are zero-based and pageNumber is one-based; indices {0, 2} mean
        // pages 1 and 3, so a paste on page 3 counts as in range.
        bool objectIsInCurrentPageRange = model.SpecifiedPageIndices
            .Select(i => i + 1)
            .Contains(pageNumber);

        bool isFirstPage = pageNumber == 1;
        bool isLastPage = pageNumber == numPages;
        bool objectIsInCurrentFile =
            model.SpecifiedFullFileName == specifiedFullFileName;

        // A first-page or last-page object pasted elsewhere turns into a specified-pages object.
        if (model.PagesToAddTo == PagesToAddTo.FirstPage && !isFirstPage)
            model.PagesToAddTo = PagesToAddTo.CurrentPage;

        if (model.PagesToAddTo == PagesToAddTo.LastPage && !isLastPage)
            model.PagesToAddTo = PagesToAddTo.CurrentPage;

        // Odd and even swap to match the page pasted on: OddPages pasted on page 4 becomes
        // EvenPages, and the following check leaves it so because 4 is even.
        if (model.PagesToAddTo == PagesToAddTo.OddPages
            && pageNumber.IsEven())
            model.PagesToAddTo = PagesToAddTo.EvenPages;

        if (model.PagesToAddTo == PagesToAddTo.EvenPages
            && pageNumber.IsOdd())
            model.PagesToAddTo = PagesToAddTo.OddPages;

        // The range is narrowed to the current page only when that page was not already in it.
        if (!objectIsInCurrentPageRange)
            model.SpecifiedPageRange = PageRangeHelper
                .GetPageRangeStringFromPageNumbers([pageNumber]);

        if (!objectIsInCurrentFile)
            model.SpecifiedFullFileName = specifiedFullFileName;

        // A copy moves 10 PDF units right and down so it does not sit exactly on its source; a cut
        // comes back at its old position.
        if (payload.CreationMethod == ClipboardMethod.Copy)
        {
            model.RelativeXPdfUnits += 10;
            model.RelativeYPdfUnits += 10;
        }

        // A marked range pasted outside its old pages or file keeps its page length but starts on
        // the current page, capped at the last page. Start 2 and end 5 (length 3) pasted on page 4
        // of 5: start 3, end min(6, max(4, 3)) = 4. The Max keeps the end from falling before the
        // start when numPages is smaller than pageNumber.
        if (model is MarkedRangeCanvasObjectModel markedRange)
        {
            if (!objectIsInCurrentPageRange || !objectIsInCurrentFile)
            {
                int rangeLength = markedRange.EndPageIndex - markedRange.StartPageIndex;
                markedRange.StartPageIndex = pageNumber - 1;
                markedRange.EndPageIndex = Math.Min(
                    (pageNumber - 1) + rangeLength,
                    Math.Max(numPages - 1, pageNumber - 1));
            }

            // Its start and end points get the same 10-unit copy offset as its position.
            if (payload.CreationMethod == ClipboardMethod.Copy)
            {
                markedRange.StartPoint = new LinePoint(
                    markedRange.StartPoint.X + 10,
                    markedRange.StartPoint.Y + 10);
                markedRange.EndPoint = new LinePoint(
                    markedRange.EndPoint.X + 10,
                    markedRange.EndPoint.Y + 10);
            }
        }

        // The model becomes a canvas object sized to the current canvas and placed for the current
        // page and page count.
        var canvasObject = CanvasObject.FromModel(
            model,
            _serviceProvider,
            CanvasWidth,
            CanvasHeight,
            pageNumber,
            numPages);

        SelectionMode = SelectionMode.ObjectSelect;

        HistoryContext.PushHistory(HistoryDescription.AddObjects);
        AddCanvasObject(canvasObject);
    }

    /// <summary>
    /// Nothing happens without a selected file. Work-details objects keep their text when the file
    /// has no work details, while instrument objects show the translated not-found text instead.
    /// </summary>
    public void RefreshFileDetailsText()
    {
        var selectedFile = _filesContext.SelectedFile;

        if (selectedFile is null) return;

        foreach (var canvasObject in CanvasContext.CanvasObjects)
        {
            if (canvasObject is WorkDetailsCanvasObject workDetails
                && selectedFile.WorkDetails is not null)
            {
                workDetails.SetText(selectedFile.WorkDetails);
            }
            else if (canvasObject is PartInstrumentsCanvasObject partInstruments)
            {
                partInstruments.SetText(
                    selectedFile.PartInstruments
                    ?? _translationSource["PartInstrumentNotFound"]);
            }
        }
    }

    /// <summary>
    /// The objects recovered from the files' saved versions, per file (a key with no
    /// objects means a file whose saved state was read and had none).
    /// </summary>
    public IReadOnlyDictionary<IFile, IReadOnlySet<Guid>> RecoveredObjectIds =>
        CanvasContext.RecoveredObjectIds;

    /// <summary>
    /// Bumps each time the hidden recovered objects change, or the file awaited has
    /// been read.
    /// </summary>
    public int RecoveredObjectsVersion
    {
        // Raises change notification only when the value differs, which every increment does.
        get => _recoveredObjectsVersion;
        private set => this.RaiseAndSetIfChanged(ref _recoveredObjectsVersion, value);
    }

    /// <summary>
    /// Returns null, never an empty collection, when there is no file, when only ticked files are
    /// shown and this one is unticked, or when the file has no hidden ids.
    /// </summary>
    private IReadOnlyCollection<Guid> HiddenObjectIdsFor(IFile file)
    {
        if (file is null
            || (ShowsTickedFilesOnly && !file.IsSelected)
            || !HiddenIds(CanvasContext.RecoveredObjectIds).TryGetValue(file, out var ids)
            || ids.Count == 0)
            return null;

        return ids;
    }

    /// <summary>
    /// The hidden object ids per file: the recovered ids where there are some, otherwise
    /// the read-ahead ones. <paramref name="recovered"/> is passed in so snapshots taken
    /// before and after a change can be compared.
    /// </summary>
    private IReadOnlyDictionary<IFile, IReadOnlySet<Guid>> HiddenIds(
        IReadOnlyDictionary<IFile, IReadOnlySet<Guid>> recovered) =>
        recovered.Keys
            .Union(_savedIdsReadAhead.Keys)
            .ToDictionary(
                file => file,
                file => recovered.GetValueOrDefault(file)
                    ?? _savedIdsReadAhead.GetValueOrDefault(file)
                    ?? new HashSet<Guid>());

    /// <summary>
    /// Reads each file's saved objects off the UI thread, then applies them on it. The
    /// reads are serialised by a lock, and every file passed is noted as read once done,
    /// even when nothing was recovered.
    /// </summary>
    public async Task RecoverSavedObjectsAsync(IReadOnlyList<IFile> files, bool merge)
    {
        // The held step lasts the whole recovery, including the wait for the lock, and is disposed
        // only after the finally block has run.
        using var step = HistoryContext.HoldStep();

        // The lock is awaited outside the try, so Release runs only after it has been acquired.
        await _recovering.WaitAsync();

        try
        {
            // Only PDF files with pages are read, each once.
            var pdfFiles = files
                .OfType<PDFFileModel>()
                .Where(f => f.NumPages > 0)
                .Distinct()
                .ToList<IFile>();

            // Returning here still runs the finally, so these files are still noted as read.
            if (pdfFiles.Count == 0)
                return;

            // The ids already recovered for each file are snapshotted now and given to
            // ReadSavedObjects for that file.
            var recovered = CanvasContext.RecoveredObjectIds;

            // ToList runs every read inside Task.Run; a lazy query would do the reads later on the
            // UI thread.
            var saved = await Task.Run(() => pdfFiles
                .Select(file => ReadSavedObjects(
                    file,
                    recovered.GetValueOrDefault(file)))
                .ToList());

            await Dispatcher.UIThread.InvokeAsync(() => ApplyRecoveredObjects(saved, merge));
        }
        finally
        {
            // NoteRead runs even when reading or applying throws, so waiting views are not left
            // waiting; the exception still propagates afterwards.
            await Dispatcher.UIThread.InvokeAsync(() => NoteRead(files));

            _recovering.Release();
        }
    }

    /// <summary>
    /// Records that each of the <paramref name="files"/> has been read: any without its
    /// own recovered-object ids gets an empty set. Files no longer in the list of files
    /// are left alone.
    /// </summary>
    private void NoteRead(IReadOnlyList<IFile> files)
    {
        // The dictionary is immutable: SetItem returns a new one, and the result is published by
        // the assignment below.
        var ids = CanvasContext.RecoveredObjectIds;

        // Only files without an entry that are still in the file list get an empty set, so
        // existing ids are never overwritten.
        var readRecoveries = files
            .Where(f => !ids.ContainsKey(f) && _filesContext.Files.Contains(f as FileModel))
            .ToList<IFile>();

        foreach (var file in readRecoveries)
            ids = ids.SetItem(file, new HashSet<Guid>());

        CanvasContext.RecoveredObjectIds = ids;

        // Once the awaited file has an entry, the wait is cleared and the version bumped.
        if (_awaitingSavedObjectsOf is { } awaitingFile && ids.ContainsKey(awaitingFile))
        {
            _awaitingSavedObjectsOf = null;
            RecoveredObjectsVersion++;
        }
    }

    /// <summary>
    /// Applies what <see cref="RecoverSavedObjectsAsync"/> read, which is the only place
    /// recovered objects are joined to the view.
    /// </summary>
    public void ApplyRecoveredObjects(
        IReadOnlyList<SavedCanvasObjectsRecovery.SavedFile> saved,
        bool merge)
    {
        // Reads for files removed from the list during the background read are dropped.
        var saves = saved
            .Where(s => _filesContext.Files.Contains(s.File as FileModel))
            .ToList();

        var before = CanvasContext.RecoveredObjectIds;

        var after = before;
        // Entries for removed files are dropped as well, so before and after differ only by
        // changes the recovery makes.
        after = after.RemoveRange(after.Keys
            .Where(f => !_filesContext.Files.Contains(f as FileModel))
            .ToList());

        var presentIds = CanvasContext.CanvasObjects.Select(o => o.Id).ToHashSet();

        var recovery = SavedCanvasObjectsRecovery.Recover(
            saves,
            merge,
            presentIds,
            _filesContext.Files);

        // A file's new ids are joined to those it already had: {a} plus {b} gives {a, b}; a file
        // seen for the first time takes its ids as they are.
        foreach (var (file, ids) in recovery.RecoveredIds)
            after = after.SetItem(
                file,
                after.TryGetValue(file, out var seen)
                    ? seen.Union(ids).ToHashSet()
                    : ids);

        CanvasContext.RecoveredObjectIds = after;

        if (recovery.Objects.Count > 0)
        {
            // With no selected file, zero pages is passed on.
            int pageNumber = _filesContext.PageIndex + 1;
            int numPages = _filesContext.SelectedFile?.NumPages ?? 0;

            // The selection is taken before the add and selected again afterwards, so it stays as
            // it was.
            var selected = CanvasContext.SelectedCanvasObject;

            CanvasContext.AddCanvasObjects(recovery.Objects
                .Select(model => CanvasObject.FromModel(
                    model,
                    _serviceProvider,
                    CanvasWidth,
                    CanvasHeight,
                    pageNumber,
                    numPages))
                .ToList());

            CanvasContext.SelectCanvasObject(selected);

            HistoryContext.AddToEveryStep(recovery.Objects);
        }

        // where a file is shown, only its own hidden objects are compared
        IFile shownFile = CurrentPage?.FileModel ?? _filesContext.SelectedFile;

        // Example: while file A is shown, a change only to file B's hidden ids does not count, so
        // the version is not bumped for it.
        bool hiddenIdsChanged = shownFile is not null
            ? !SameObjectIds(
                OnlyFor(HiddenIds(before), shownFile),
                OnlyFor(HiddenIds(after), shownFile))
            : !SameObjectIds(HiddenIds(before), HiddenIds(after));

        // && binds tighter than ||, so the version is bumped when the hidden ids changed or the
        // awaited file now has an entry.
        if (hiddenIdsChanged
            || _awaitingSavedObjectsOf is { } awaitingFile && after.ContainsKey(awaitingFile))
        {
            _awaitingSavedObjectsOf = null;
            RecoveredObjectsVersion++;
        }
    }

    /// <summary>
    /// Restricts the hidden objects to those of one file, so that whether a file's
    /// recovered objects have changed is measured on its own rather than across every
    /// file.
    /// </summary>
    private static IReadOnlyDictionary<IFile, IReadOnlySet<Guid>> OnlyFor(
        IReadOnlyDictionary<IFile, IReadOnlySet<Guid>> hidden,
        IFile file) =>
        hidden.Where(entry => ReferenceEquals(entry.Key, file))
            .ToDictionary(entry => entry.Key, entry => entry.Value);
}
