/*
 * Keeps the canvas objects drawn onto PDF pages consistent with the file list when files are moved
 * or closed and when pages are inserted, removed, duplicated or reordered, then recomputes which
 * objects show on the page under the editor. Page edits rewrite each object's page range or marked
 * range and delete objects whose pages no longer exist. Recovered objects are tracked per file in
 * the canvas context, and a path-keyed map carries them across moves until the moved file reaches
 * the list. It also tracks unsaved changes, turns undo and redo failures into user notices, and
 * handles keyboard nudging and cycling through objects.
 */
using Avalonia.Media;
using DynamicData.Binding;
using NLog;
using rallezo.Context;
using rallezo.Context.Canvas;
using rallezo.Context.History;
using rallezo.Domain;
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Helpers;
using rallezo.Interactions;
using rallezo.Lang;
using rallezo.Services;
using rallezo.Services.Editor;
using rallezo.Services.Editor.Models;
using rallezo.Services.Editor.SavedObjects;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.TextAndNumbering;
using rallezo.ViewModels.Editor.CanvasObjects;
using ReactiveUI;
using System.Collections.Immutable;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.IO;
using System.Text.Json;
using PdfiumLight;

namespace rallezo.ViewModels.Editor;

public partial class EditorViewModel : ViewModelBase, IActivatableViewModel
{
	/// <summary>
	/// A file missing from one map counts as an empty set, so a file mapped to no ids matches a
	/// file that is absent.
	/// </summary>
	private static bool SameObjectIds(IReadOnlyDictionary<IFile, IReadOnlySet<Guid>> a, IReadOnlyDictionary<IFile, IReadOnlySet<Guid>> b)
	{
		return a.Keys.Union(b.Keys).All(file =>
		{
			IReadOnlySet<Guid> idsA = a.GetValueOrDefault(file) ?? new HashSet<Guid>();
			IReadOnlySet<Guid> idsB = b.GetValueOrDefault(file) ?? new HashSet<Guid>();
			return idsA.SetEquals(idsB);
		});
	}

	/// <summary>
	///     Adds the ids of the kept saved objects to the recovered ones. Returns whether the objects
	///     of every file were kept.
	/// </summary>
	public bool KeepSavedObjects(IReadOnlyDictionary<IFile, SavedCanvasObjects.Drawn> drawn)
	{
        // SetItem replaces the set already recorded for a file rather than merging with it; files
        // whose objects were not kept leave their entry unchanged.
        ImmutableDictionary<IFile, IReadOnlySet<Guid>> kept = CanvasContext.RecoveredObjectIds;
		foreach ((IFile file, SavedCanvasObjects.Drawn saved) in drawn.Where(d => d.Value.Kept))
			kept = kept.SetItem(file, saved.Ids);
		CanvasContext.RecoveredObjectIds = kept;
		// The version is bumped even when no file was kept. The result is true for an empty map,
		// because All holds on no values.
		RecoveredObjectsVersion++;
		return drawn.Values.All(d => d.Kept);
	}

	public bool HasUnsavedChanges
	{
		get => _hasUnsavedChanges;
		// RaiseAndSetIfChanged notifies only when the value actually changes, so repeated marks
		// raise a single notification.
		private set => this.RaiseAndSetIfChanged(ref _hasUnsavedChanges, value);
	}

	public void MarkSaved() => HasUnsavedChanges = false;

	// A page edit (rotate, a mark) marks the file edited only if some canvas object is drawn into it
	// and would be saved, so the exit prompt fires only when there is something to lose.
	private void MarkUnsavedIfDrawnInto(FileModel file)
	{
		// Only ticked PDF files count. An "all files" object makes every such file count, while a
		// file-level object counts only when its stored path equals the file's path exactly.
		if (file.IsSelected && file is PDFFileModel &&
		    CanvasContext.CanvasObjects.Any(canvasObject => canvasObject.FileScope == FileScope.MultipleFiles || canvasObject.SpecifiedFullFileName == file.FullFileName))
			HasUnsavedChanges = true;
	}

	/// <summary>
	/// Returns the saved objects read from the file. On an IO, access or PDF error it returns an
	/// entry with no data and no tags, so recovering a batch of files continues past an unreadable
	/// one.
	/// </summary>
	private static SavedCanvasObjectsRecovery.SavedFile ReadSavedObjects(IFile file, IReadOnlySet<Guid> alreadyRecovered)
	{
		try
		{
			SavedCanvasObjectsRecovery.SavedFile savedFile = SavedCanvasObjectsRecovery.Read(file);
			// Already recovered objects would be drawn twice, so their on-page data (tags) is dropped.
			// A with-expression copies the read so the original isn't mutated.
			return alreadyRecovered is not { Count: > 0 } ? savedFile : savedFile with
			{
				Tags = savedFile.Tags.Where(t => !alreadyRecovered.Contains(t.Key)).ToDictionary()
			};
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PdfException)
		{
			// Inaccessible or unreadable file - recover the rest, skip this one.
			return new(file, null, new Dictionary<Guid, IReadOnlySet<int>>());
		}
	}
	
	/// <summary>
	///     Clears the bookkeeping of the recovered objects.
	/// </summary>
	public void ForgetRecoveredObjects()
	{
		// Only the per-file id sets are cleared: the canvas objects stay, and
		// RecoveredObjectsVersion is not bumped.
		CanvasContext.RecoveredObjectIds = CanvasContext.RecoveredObjectIds.Clear();
	}

	/// <summary>
	///     Whether, at this moment, any objects in the canvas are recovered ones.
	/// </summary>
	public bool HasReadSavedObjects => !CanvasContext.RecoveredObjectIds.IsEmpty;

	// A file rename/move: re-point the canvas objects that were drawn into the file at its old path
	// to the new one, so their outlines follow the file on disk.
	public void OnFileMoved(string from, string to)
	{
		// Paths are compared with plain string equality, so a canvas object matches only when its
		// stored path is exactly the old path.
		foreach (ICanvasObject canvasObject in CanvasContext.CanvasObjects)
		{
			if (canvasObject.SpecifiedFullFileName == from)
			{
				canvasObject.SpecifiedFullFileName = to;
			}
			
			// Page-number objects keep their own per-file data, so they are told about every move,
			// not only those matching their own path.
			if(canvasObject is PageNumbersCanvasObject pageNumbersCanvasObject)
				pageNumbersCanvasObject.FileMoved(from, to);
		}

		// The recovered objects that were drawn into the moved file travel with the file instead of
		// being orphaned under the old path. If the moved file is already in the file list, adopt it
		// right away; otherwise it is adopted once the new name reaches the list.
		IReadOnlySet<Guid>? recoveredIds = CanvasContext.RecoveredObjectIds
			.FirstOrDefault(entry => entry.Key.FullFileName == from).Value;
		// An entry parked under the old path is carried on to the new one. For example, a move
		// from a to b parks the ids under b while b is not yet listed, and a later move from b to
		// c picks them up from that entry. Ids recorded in the canvas context take precedence over
		// parked ones.
		if (_recoveredFromMoved.TryGetValue(from, out IReadOnlySet<Guid>? recoveredBeforeMove))
		{
			_recoveredFromMoved = _recoveredFromMoved.Remove(from);
			recoveredIds ??= recoveredBeforeMove;
		}
		if (recoveredIds is { } ids)
		{
			_recoveredFromMoved = _recoveredFromMoved.SetItem(to, ids);
			if (_filesContext.Files.FirstOrDefault(f => f.FullFileName == to) is { } movedTo)
				TakeRecoveredFromMovedFile(movedTo);
		}
	}

	private void TakeRecoveredFromMovedFile(FileModel file)
	{
		// Each parked entry is used once: it is removed before the ids are attached to the listed
		// file, so a second call for the same path does nothing.
		if (!_recoveredFromMoved.TryGetValue(file.FullFileName, out IReadOnlySet<Guid>? ids)) return;
		_recoveredFromMoved = _recoveredFromMoved.Remove(file.FullFileName);
		CanvasContext.RecoveredObjectIds = CanvasContext.RecoveredObjectIds.SetItem(file, ids);
	}

	// The files left the list, so there is no way to save their objects anymore: drop the recovered
	// bookkeeping of files no longer listed and delete the objects drawn into the removed files.
	public void OnRemoveFiles(List<string> fullFileNames)
	{
		// Recovered entries are dropped for keys that are not FileModel instances or are no longer
		// in the file list, which the caller has already updated.
		CanvasContext.RecoveredObjectIds = CanvasContext.RecoveredObjectIds
			.RemoveRange(CanvasContext.RecoveredObjectIds.Keys
				.Where(f => f is not FileModel file || !_filesContext.Files.Contains(file))
				.ToList());

		// The busy flag selects how the deletion meets undo history in RemoveWithFiles.
		bool isStep = HistoryContext.IsBusy;
		// If no files remain, delete every canvas object, including the ones for all files.
		if (_filesContext.Files.Count == 0)
		{
			// When the list is empty, "all files" objects go as well, and nothing is left unsaved,
			// so the flag is cleared. Page-number sections are left untouched on this path.
			RemoveWithFiles(CanvasContext.CanvasObjects.ToList(), isStep);
			HasUnsavedChanges = false;
			return;
		}

		// Reverse works in place, so the caller's list is reversed too. The collected objects
		// follow that reversed order.
		fullFileNames.Reverse();
		List<ICanvasObject> canvasObjects = new();
		foreach (string fullFileName in fullFileNames)
		{
			// Only file-level objects of the closed files are deleted; "all files" objects remain
			// for the other files.
			foreach (ICanvasObject canvasObject in CanvasContext.CanvasObjects)
				if (canvasObject.SpecifiedFullFileName == fullFileName && canvasObject.FileScope == FileScope.SingleFile)
					canvasObjects.Add(canvasObject);
		}

		foreach (PageNumbersCanvasObject pagination in CanvasContext.CanvasObjects.OfType<PageNumbersCanvasObject>())
			pagination.RemoveSectionsForFiles(fullFileNames);

		RemoveWithFiles(canvasObjects, isStep);
	}

	private void RemoveWithFiles(List<ICanvasObject> canvasObjects, bool isStep)
	{
		// While history is busy, the deletion is recorded as a DeleteObjects entry. Otherwise the
		// objects are deleted and their ids are purged from every recorded step, so no step still
		// refers to them.
		if (isStep)
		{
			HistoryContext.PushHistory(HistoryDescription.DeleteObjects);
			CanvasContext.DeleteCanvasObjects(canvasObjects);
		}
		else
		{
			CanvasContext.DeleteCanvasObjects(canvasObjects);
			HistoryContext.RemoveFromEveryStep(canvasObjects.Select(o => o.Id).ToList());
		}
	}

	public void OnRemovePages(string fullFileName, string pageRangeToRemove)
	{
		// Page numbers are 1-based here, while marked ranges use 0-based indices, hence the minus
		// one below.
		List<int> pageNumbersToRemove = PageRangeHelper.GetPageNumbersFromPageRangeString(pageRangeToRemove).ToList();
		pageNumbersToRemove.Reverse();
		List<ICanvasObject> canvasObjects = new();
		foreach (ICanvasObject canvasObject in CanvasContext.CanvasObjects)
		{
			if (canvasObject is MarkedRangeCanvasObject cut)
			{
				if (cut.SpecifiedFullFileName != fullFileName) continue;
				HashSet<int> pageIndicesToRemove = pageNumbersToRemove.Select(pn => pn - 1).ToHashSet();
				// A marked range loses its object when its first or last page is removed.
				// Otherwise both ends shift down by the removed pages before them: with start 4,
				// end 9 and removed indices {1, 6}, start becomes 3 and end becomes 7.
				if (pageIndicesToRemove.Contains(cut.StartPageIndex) || pageIndicesToRemove.Contains(cut.EndPageIndex))
				{
					canvasObjects.Add(cut);
				}
				else
				{
					// Shapes are reset from the earliest removed index onward, because the pages
					// from there on have changed.
					cut.ResetShapesFrom(pageIndicesToRemove.Min());
					cut.SetPages(cut.StartPageIndex - pageIndicesToRemove.Count(i => i < cut.StartPageIndex),
						cut.EndPageIndex - pageIndicesToRemove.Count(i => i < cut.EndPageIndex));
				}
				continue;
			}
			
			List<int> specifiedPageIndices = PageRangeHelper.GetPageNumbersFromPageRangeString(canvasObject.SpecifiedPageRange).ToList();
			foreach (int pageToRemove in pageNumbersToRemove)
			{
				if (canvasObject.SpecifiedFullFileName == fullFileName && canvasObject.FileScope == FileScope.SingleFile &&
				    canvasObject.PagesToAddTo == PagesToAddTo.CurrentPage && specifiedPageIndices.Contains(pageToRemove))
					canvasObjects.Add(canvasObject);
			}
			if (canvasObject.SpecifiedFullFileName == fullFileName && canvasObject.FileScope == FileScope.SingleFile &&
			    canvasObject.PagesToAddTo == PagesToAddTo.CurrentPage)
			{
				// Each remaining page number drops by the count of removed pages before it. For
				// example, pages {2, 5, 7} with pages {3, 4} removed become {2, 3, 5}.
				IEnumerable<int> numberOfPagesRemovedBefores =
					specifiedPageIndices.Select(pn =>
						pn - pageNumbersToRemove.Count(removed =>
							removed < pn));
				canvasObject.SpecifiedPageRange = PageRangeHelper.GetPageRangeStringFromPageNumbers(numberOfPagesRemovedBefores);
			}
			
			// A pagination keeps its per-page sections and restarts counting around the removed pages.
			if (canvasObject is PageNumbersCanvasObject paginationObject)
				paginationObject.OnPagesRemoved(fullFileName, pageNumbersToRemove);
		}

		DeleteCanvasObjects(canvasObjects);
		// The page image is refreshed when a removed page lies at or before the current index,
		// because the page under the editor has then changed.
		RefreshPageShown(fullFileName, pageNumbersToRemove.Any(pageNumber => pageNumber - 1 <= _filesContext.PageIndex));
	}

	/// <summary>
	///     Whether the given canvas object is shown for the file with the given path: the file must be
	///     ticked, and the object is either an "all files" object or a file-level object belonging to that file.
	/// </summary>
	private static bool IsForFileShown(ICanvasObject canvasObject, bool isFileTicked, string? fullFileName)
	{
		return isFileTicked &&
		       (canvasObject.FileScope == FileScope.MultipleFiles ||
		        (canvasObject.FileScope == FileScope.SingleFile && canvasObject.SpecifiedFullFileName == fullFileName));
	}

	private void ShowOnPage(ICanvasObject canvasObject, bool isFileTicked, string? fullFileName, int pageNumber, int numPages)
	{
		// Visibility needs both the file test and the page test. pageNumber is 1-based, and
		// numPages lets scopes such as odd or last pages be evaluated.
		canvasObject.IsVisible = IsForFileShown(canvasObject, isFileTicked, fullFileName) &&
		                         canvasObject.PagesToAddTo.IsVisibleOnPage(canvasObject.SpecifiedPageRange, pageNumber, numPages);

		// Page-number objects get their page context only while a file is selected, since the
		// foldout layout comes from that file.
		if (canvasObject is PageNumbersCanvasObject paginationObject && fullFileName is not null && _filesContext.SelectedFile is {} selectedFile)
			paginationObject.SetPageContext(fullFileName, pageNumber, numPages, FoldoutLayout.GetFoldouts(selectedFile), isFileTicked);
		if (canvasObject is MarkedRangeCanvasObject markedRangeCanvasObject)
			markedRangeCanvasObject.CurrentPageIndex = pageNumber - 1;
	}

	/// <summary>
	///     Bumped when the PDF page image under the editor gets a new source — navigating to another
	///     page or re-rendering the current one.
	/// </summary>
	public int PagesVersion
	{
		get => _pagesVersion;
		private set => this.RaiseAndSetIfChanged(ref _pagesVersion, value);
	}

	/// <summary>
	///     Recomputes which canvas objects show on the current page of the file - after a
	///     page add, remove, duplicate or move.
	/// </summary>
	private void RefreshPageShown(string fullFileName, bool isAnotherPage)
	{
		// Only the file under the editor matters. Edits to another file leave the shown objects
		// unchanged.
		if (_filesContext.SelectedFile is not { } file || file.FullFileName != fullFileName) return;

		// When the view does not restrict itself to ticked files, every file counts as ticked.
		bool isFileTicked = !ShowsTickedFilesOnly || file.IsSelected;
		foreach (ICanvasObject canvasObject in CanvasContext.CanvasObjects)
			ShowOnPage(canvasObject, isFileTicked, file.FullFileName, _filesContext.PageIndex + 1, file.NumPages);
		if (isAnotherPage)
			PagesVersion++;
	}
	

	/// <summary>
	///     Pages were inserted into the file: the page ranges of the objects drawn into it are shifted.
	/// </summary>
	public void OnInsertPages(string fullFileName, int insertionIndex, int numPagesToInsert)
	{
		foreach (ICanvasObject canvasObject in CanvasContext.CanvasObjects)
		{
			if (canvasObject is MarkedRangeCanvasObject cut)
			{
				if (cut.SpecifiedFullFileName != fullFileName) continue;
				// Shapes from the insertion point onward are reset. An end at or after the
				// insertion index moves by the inserted count: start 2 and end 5 with 3 pages
				// inserted at 4 become 2 and 8.
				cut.ResetShapesFrom(insertionIndex);
				cut.SetPages(cut.StartPageIndex >= insertionIndex ? cut.StartPageIndex + numPagesToInsert : cut.StartPageIndex,
					cut.EndPageIndex >= insertionIndex ? cut.EndPageIndex + numPagesToInsert : cut.EndPageIndex);
				continue;
			}

			IEnumerable<int> specifiedPageIndices = PageRangeHelper.GetPageIndicesFromPageRangeString(canvasObject.SpecifiedPageRange);
			if (canvasObject.SpecifiedFullFileName == fullFileName && canvasObject.FileScope == FileScope.SingleFile &&
			    canvasObject.PagesToAddTo == PagesToAddTo.CurrentPage)
			{
				IEnumerable<int> newPageIndices =
					specifiedPageIndices.Select(pn => pn >= insertionIndex ? pn + numPagesToInsert : pn);
				canvasObject.SpecifiedPageRange = PageRangeHelper.GetPageRangeFromPageIndices(newPageIndices);
			}

			// A pagination keeps its per-page sections and renumbers around the inserted pages.
			if (canvasObject is PageNumbersCanvasObject paginationObject)
				paginationObject.OnPagesInserted(fullFileName, insertionIndex, numPagesToInsert);
		}

		// Inserting at or before the current index pushes a different page under the editor, so
		// the page image must be fed again.
		RefreshPageShown(fullFileName, insertionIndex <= _filesContext.PageIndex);
	}

	public void OnDuplicatePage(string fullFileName, int pageToDuplicateIndex, int currentPageNumber, int numPages)
	{
		// The pages are shifted first, so afterwards the original page stays at its index and the
		// new copy sits right after it.
		OnInsertPages(fullFileName, pageToDuplicateIndex + 1, 1);
		List<ICanvasObject> objectsToAdd = new();

		foreach (ICanvasObject canvasObject in CanvasContext.CanvasObjects)
		{
			IEnumerable<int> specifiedPageIndices = PageRangeHelper.GetPageIndicesFromPageRangeString(canvasObject.SpecifiedPageRange);
			// Marked ranges are excluded, so they are never copied. Since the duplicated index
			// lies before the insertion point, the shift above did not move it, and the Contains
			// test still finds the objects on the original page.
			if (canvasObject is not MarkedRangeCanvasObject
			   && canvasObject.SpecifiedFullFileName == fullFileName && canvasObject.FileScope == FileScope.SingleFile &&
			    canvasObject.PagesToAddTo == PagesToAddTo.CurrentPage &&
			    specifiedPageIndices.Contains(pageToDuplicateIndex))
			{
				// An independent copy that is drawn on the duplicated page instead of the original one.
				CanvasObjectModel model = canvasObject.ToModel();
				// The copy needs a fresh id, or it would collide with the original in history and
				// in the recovered bookkeeping.
				model.Id = Guid.NewGuid();
				// The copy is drawn only on the new page: a range {2, 3} duplicating index 2
				// becomes {2, 4} after the shift, and the copy gets {3}.
				IEnumerable<int> newIndices = new[] { pageToDuplicateIndex + 1 };
				model.SpecifiedPageRange = PageRangeHelper.GetPageRangeFromPageIndices(newIndices);
				ICanvasObject copy = CanvasObject.FromModel(model, _serviceProvider, CanvasWidth, CanvasHeight,
					currentPageNumber, numPages, false);
				objectsToAdd.Add(copy);
			}
		}

		AddCanvasObjects(objectsToAdd);
	}

	public void OnMovePages(string fullFileName, int[] newPageIndices)
	{
		List<ICanvasObject> canvasObjects = new();
		foreach (ICanvasObject canvasObject in CanvasContext.CanvasObjects)
		{
			if (canvasObject is MarkedRangeCanvasObject cut)
			{
				if (cut.SpecifiedFullFileName != fullFileName) continue;
				// newPageIndices maps each new position to an old index, so IndexOf finds where an
				// old page went. With [2, 0, 1], a range from 0 to 2 starts at 1 and ends at 0;
				// the end now comes before the start, so the object is deleted.
				int start = Array.IndexOf(newPageIndices, cut.StartPageIndex);
				int end = Array.IndexOf(newPageIndices, cut.EndPageIndex);
				if (end < start)
					canvasObjects.Add(cut);
				else
				{
					// The shapes are reset if any page inside the old span changed position, even
					// when both ends stay put.
					if (Enumerable.Range(cut.StartPageIndex, cut.EndPageIndex - cut.StartPageIndex + 1).Any(pi => newPageIndices[pi] != pi))
						cut.ResetShapes();
					cut.SetPages(start, end);
				}
				continue;
			}

			if (canvasObject.SpecifiedFullFileName != fullFileName || canvasObject.FileScope != FileScope.SingleFile ||
			    canvasObject.PagesToAddTo != PagesToAddTo.CurrentPage)
				continue;
			IOrderedEnumerable<int> newOrderOfSpecifiedPages = PageRangeHelper.GetPageIndicesFromPageRangeString(canvasObject.SpecifiedPageRange)
				.Select(pi => Array.IndexOf(newPageIndices, pi)).Order();
			canvasObject.SpecifiedPageRange = PageRangeHelper.GetPageRangeFromPageIndices(newOrderOfSpecifiedPages);
		}
		
		DeleteCanvasObjects(canvasObjects);

		int currentIndex = _filesContext.PageIndex;
		// The guard keeps the index within the array; the page image refreshes only when the
		// current position now holds a different page.
		RefreshPageShown(fullFileName, currentIndex >= 0 && currentIndex < newPageIndices.Length && newPageIndices[currentIndex] != currentIndex);
	}

	public void OnFileContentReplaced(string fullFileName)
	{
		// The rendered image of the page under the editor must be re-fed.
		RefreshPageShown(fullFileName, true);
	}

    public ReactiveCommand<Unit, Unit> UndoCommand { get; }

    /// <summary>
    /// The render wait is passed in, so history can wait until the shown page is drawn while it
    /// restores objects.
    /// </summary>
    public Task UndoAsync() => RestoreAsync(() => HistoryContext.UndoAsync(CanvasWidth, CanvasHeight, _fontService.Fonts, WaitForShownPageRenderedAsync));

    public ReactiveCommand<Unit, Unit> RedoCommand { get; }

    public Task RedoAsync() => RestoreAsync(() => HistoryContext.RedoAsync(CanvasWidth, CanvasHeight, _fontService.Fonts, WaitForShownPageRenderedAsync));

    // Input: arrow-key nudge of the selected object and Tab-cycling the visible objects, called
    // from the editor view.
	public bool NudgeSelectedObject(double dx, double dy)
	{
        // Nudging works only in object selection mode and never moves a marked range. The false
        // result tells the caller that nothing moved.
        if (!CanEditNow || SelectionMode != SelectionMode.ObjectSelect || CanvasContext.SelectedCanvasObject is not { } canvasObject || canvasObject is MarkedRangeCanvasObject)
            return false;
        // The move is bracketed by the begin and end transform calls, so it is handled as one
        // transform, like a drag.
        BeginCanvasObjectTransform();
        canvasObject.X += dx;
        canvasObject.Y += dy;
        EndCanvasObjectTransform();
        return true;
	}

	public bool SelectNextObject(bool backwards)
	{
        // Cycling follows the canvas order of the visible objects only.
        List<ICanvasObject> visibleObjects = CanvasContext.CanvasObjects.Where(o => o.IsVisible).ToList();
        if (visibleObjects.Count == 0)
            return false;
        int index = CanvasContext.SelectedCanvasObject is { } selected ? visibleObjects.IndexOf(selected) : -1;
        // With no visible selection, cycling starts at the first object, or the last when going
        // backwards. There is no wrap-around: with 3 visible objects and index 2 selected, going
        // forward gives 3, so the method returns false.
        int next = index < 0
            ? (backwards ? visibleObjects.Count - 1 : 0)
            : index + (backwards ? -1 : 1);
        if (next < 0 || next >= visibleObjects.Count)
            return false;
        SelectionMode = SelectionMode.ObjectSelect;
        SelectCanvasObject(visibleObjects[next]);
        return true;
	}

    private Task WaitForShownPageRenderedAsync()
        => _isShown ? Task.WhenAny(WaitForPageRenderedAsync(), Task.Delay(TimeSpan.FromSeconds(5))) : Task.CompletedTask;

    // A reverted edit's file can have been changed since by another writer — declining to overwrite
    // that is the expected outcome, not a failure, so it's reported as a warning rather than an error.
    private async Task RestoreAsync(Func<Task> restore)
    {
        try
        {
            await restore();
        }
        catch (HistoryFilesChangedException ex)
        {
            // Only file names are listed, one per line, for the files changed since the step was
            // recorded.
            await Notifier.NotifyWarning(_translationSource, "HistoryFilesChangedSince", string.Join(Environment.NewLine, ex.FullFileNames.Select(Path.GetFileName)));
        }
        catch (HistoryFilesLeftBehindException ex)
        {
            // Each line pairs a file name with the value carried in the exception's Now field. The
            // inner exception, when present, is reported as the cause.
            string lines = string.Join(Environment.NewLine, ex.Files.Select(f => Path.GetFileName(f.FullFileName) + " → " + f.Now));
            await Notifier.NotifyGenericErrors(_translationSource, ex.InnerException ?? ex, _translationSource.GetStringWithLiteralArguments("HistoryFilesLeftBehind", lines));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any other exception type propagates to the command that ran the undo or redo.
            await Notifier.NotifyGenericErrors(_translationSource, ex, "HistoryFilesNotPutBack");
        }
    }
}
