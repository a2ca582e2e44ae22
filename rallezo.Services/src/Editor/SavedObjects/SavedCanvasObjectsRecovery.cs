/*
 * Rebuilds canvas objects from what each file saved, placing each copy on the pages it was tagged
 * on, and gathers the copies from a set of files into one list whose Ids do not clash. Read pairs
 * a file with its store and page tags. Recover passes every such SavedFile through ForFile, which
 * copies each tagged model and moves it onto its file. ForFile resolves section file names through
 * FileNamed, then either checks a marked range with IsCutWhereItsTagsAre or compares the tags with
 * ExpectedPages. Recover then groups the copies by Id, may fold identical foldout copies into one,
 * and hands out fresh Ids through WithIdOfItsOwn, changing the copies in place.
 */
using rallezo.Domain.Entities;
using rallezo.Infrastructure.Helpers;
using rallezo.Services.Editor.Models;
using rallezo.Services.FileNaming;
using rallezo.Services.FileNaming.Models;
using rallezo.Services.TextAndNumbering;

namespace rallezo.Services.Editor.SavedObjects;

/// <summary>
/// Rebuilding the objects and where they belong, from what a file has saved of them.
/// </summary>
public static class SavedCanvasObjectsRecovery
{
	/// <summary>
	/// Everything a save on that file's disc says about what it was for and where the document should go next.
	///
	/// The tags are empty where there is no save to speak of.
	/// </summary>
	public static SavedFile Read(IFile file)
	{
		var store = SavedCanvasObjects.Read(file);
		// Tags are only read when the store holds objects; otherwise the empty dictionary makes
		// ForFile skip every model, since no tag lookup can succeed.
		var tags = store is { Objects.Count: > 0 } ? SavedCanvasObjects.ReadTags(file) : new Dictionary<Guid, IReadOnlySet<int>>();

		return new SavedFile(file, store, tags);
	}

	/// <summary>
	/// Respecting Ids, gathers what every file in the set saved into one list.
	///
	/// A foldout and what it brought with it is the same picture taken in pieces, and putting it back
	/// together is not two copies of anything.  <paramref name="merge" /> is what the caller says that is:
	/// only when it is set, every file of the set holds the same object, all of them held it for the
	/// foldouts only and there is more than one file, is that object kept once.
	///
	/// The Ids stay, because they are what makes the next save of this file find what was written before
	/// and change it in place rather than add to it.  Where an Id is already in use, the object is given
	/// a new one.
	/// </summary>
	public static Recovered Recover(IReadOnlyList<SavedFile> files, bool merge, IReadOnlySet<Guid> idsInUse, IEnumerable<IFile>? open = null)
	{
		// Each copy keeps its source file and whether it was saved as AllFiles; the whole set goes
		// in as readWith so section names can resolve to sibling files.
		var copies = files.SelectMany(file =>
			ForFile(file, files, open).Select(copy => (File: file.File, Model: copy.Model, Foldout: copy.WasFoldoutsOnly)))
			.ToList();

		// Which Ids each file gave, from the copies it was read into rather than from where any model
		// is at the moment.
		var idsByFile = files.ToDictionary(file => file.File, file =>
			(IReadOnlySet<Guid>)copies.Where(copy => copy.File == file.File).Select(copy => copy.Model.Id).ToHashSet());

		var objects = new List<CanvasObjectModel>();
		// Seeded with idsInUse, so no recovered object takes an Id already held elsewhere, and it
		// grows as Ids are handed out.
		var used = new HashSet<Guid>(idsInUse);

		foreach (var group in copies.GroupBy(copy => copy.Model.Id).ToList())
		{
			// ForFile wrote each copy's own file name into SpecifiedFullFileName, so Comparable
			// blanks it; otherwise identical copies from different files could never compare
			// equal.
			var presented = group.Select(copy => Comparable(copy.Model)).Distinct().Count() == 1;
			// True when every file of the set gave a copy with this Id.
			var allFoldouts = group.Select(copy => copy.File).Distinct().Count() == files.Count;

			// The same object in every file of the set, meant for the foldouts only, is put down once
			// again for all of them; otherwise each copy stays with its own file.
			if (merge && presented && allFoldouts && group.All(copy => copy.Foldout) && files.Count > 1)
			{
				// The first copy stands for all of them; the other copies are dropped, but their
				// Ids still appear in idsByFile.
				var whole = group.First().Model;

				whole.FileScope = FileScope.MultipleFiles;
				objects.Add(WithIdOfItsOwn(whole, used));
				continue;
			}

			// When files saved the same Id differently, the first copy keeps it and each later one
			// gets a new Guid, e.g. two files holding X yield X and a fresh Id.
			objects.AddRange(group.Select(copy => WithIdOfItsOwn(copy.Model, used)));
		}

		// idsByFile was filled before any reassignment, so it lists the Ids as saved, not the ones
		// handed out above.
		return new Recovered(objects, idsByFile);
	}

	/// <summary>
	/// What of one file's save is its own once it is on a file that still says these things.
	/// </summary>
	public static IReadOnlyList<(CanvasObjectModel Model, bool WasFoldoutsOnly)> ForFile(SavedFile saved, IReadOnlyList<SavedFile>? readWith = null, IEnumerable<IFile>? open = null)
	{
		var store = saved.Store;

		if (store is null)
		{
			return Array.Empty<(CanvasObjectModel, bool)>();
		}

		var file = saved.File;
		var copies = new List<(CanvasObjectModel, bool)>();

		foreach (var model in store.Objects)
		{
			// Only what was tagged on pages of this file belongs to it.
			if (!saved.Tags.TryGetValue(model.Id, out var pages) || pages.Count == 0)
			{
				// A model tagged on no page of this file is not recovered here at all.
				continue;
			}

			// The copy is changed from here on; the store's own models stay as they were read.
			var copy = SavedCanvasObjects.Copy(model);

			// Whether it was meant for the foldouts is remembered, and the copy itself is put on this
			// file only.
			var foldoutsOnly = copy.FileScope == FileScope.MultipleFiles;

			copy.FileScope = FileScope.SingleFile;

			copy.SpecifiedFullFileName = file.FullFileName;

			// A reference of its own shares its name with an ordinary reference and has to be told
			// where the file it is named for is, or it carries the value it was saved with -- which
			// on a disc other than its own is a path that is not there any more.
			if (copy is PageNumbersCanvasObjectModel numbers)
			{
				foreach (var section in numbers.Sections.Where(s => s.FullFileName is not null))
				{
					// Without readWith or open, FileNamed gets empty lists and can only match this
					// save's own name or return the name unchanged.
					section.FullFileName = FileNamed(section.FullFileName!, saved, readWith ?? Array.Empty<SavedFile>(), open ?? Array.Empty<IFile>());
				}
			}

			// A range is put down from the pages it was tagged on, and only where those pages still
			// make up a range.
			if (copy is MarkedRangeCanvasObjectModel cut)
			{
				// A marked range is either kept with its pages rewritten from the tags or dropped;
				// it never falls through to the page comparison below.
				if (IsCutWhereItsTagsAre(cut, pages))
				{
					copies.Add((copy, foldoutsOnly));
				}

				continue;
			}

			// Where the pages it would land on by itself are not the ones it was tagged on, they are
			// spelled out as a page range.
			var onThese = ExpectedPages(copy, file);
			// Page numbers only need every tagged page among the expected ones; anything else must
			// match exactly, e.g. tags {0,1,2} against expected {0,1,2,3} fail and become a page
			// range.
			var put = copy is PageNumbersCanvasObjectModel ? pages.IsSubsetOf(onThese) && pages.Count > 0 : pages.SetEquals(onThese);

			if (!put)
			{
				copy.PagesToAddTo = PagesToAddTo.CurrentPage;
				copy.SpecifiedPageRange = PageRangeHelper.GetPageRangeFromPageIndices(pages);
			}

			copies.Add((copy, foldoutsOnly));
		}

		return copies;
	}

	/// <summary>
	/// Which file a name in what the saves say means, among the ones being read and those that are open.
	///
	/// Files of <paramref name="readWith" /> that were saved under that name come first, then files being
	/// read or open that carry the name; among those, one in the same folder as this file is preferred.
	/// Where none is found, the name stays as it is.
	/// </summary>
	public static string? FileNamed(string name, SavedFile saved, IReadOnlyList<SavedFile> readWith, IEnumerable<IFile> open)
	{
		// A name equal to the name this save was made under means this file itself.
		if (SavedCanvasObjects.SameName(name, saved.Store?.SavedAs))
		{
			return saved.File.FullFileName;
		}

		// Files of the set whose save carries a name other than their present path come first when
		// that saved name matches, then set or open files whose present path matches; the same
		// path may be listed twice, which FirstOrDefault tolerates.
		var candidates = readWith
			.Where(f => f.Store is { SavedAs: { Length: > 0 } thisName } && !SavedCanvasObjects.SameName(thisName, f.File.FullFileName) && SavedCanvasObjects.SameName(thisName, name))
			.Select(f => f.File)
			.Concat(readWith.Select(f => f.File).Concat(open).Where(f => SavedCanvasObjects.SameName(f.FullFileName, name)))
			.Select(f => f.FullFileName)
			.ToList();

		var folder = Path.GetDirectoryName(saved.File.FullFileName);

		// A candidate in this file's folder wins, compared without regard to case; then any
		// candidate; failing both, the name as given.
		return candidates.FirstOrDefault(path => string.Equals(Path.GetDirectoryName(path), folder, StringComparison.OrdinalIgnoreCase))
		       ?? candidates.FirstOrDefault()
		       ?? name;
	}

	/// <summary>
	/// Reduced to the pages it was put on, and set to go on exactly those.
	///
	/// <para>Returns <see langword="false" /> where the tags do not make up the range: fewer than two pages,
	/// a range with a line between whose pages are not all next to each other, or one without a line that
	/// was not tagged on exactly two pages.</para>
	/// </summary>
	public static bool IsCutWhereItsTagsAre(MarkedRangeCanvasObjectModel cut, IReadOnlySet<int> pages)
	{
		// Callers pass a non-empty set; ForFile skips empty tag sets before calling.
		var min = pages.Min();
		var max = pages.Max();

		// A mark whose end page is not after its start page counts as a single-page mark.
		var wantsRange = cut.EndPageIndex > cut.StartPageIndex;
		var lines = cut.HasLineBetween;

		if (!wantsRange)
		{
			// A mark on one page stays on one page: the first of those it was tagged on.
			max = min;
		}
		else
		{
			// With a line between, every page of the range has been tagged; without one, only its
			// first and last page.  Anything else is not this range, so says so.
			if (pages.Count < 2 || lines && pages.Count != max - min + 1
			                    || !lines && pages.Count != 2)
			{
				return false;
			}
		}

		// With a line, tags {3,4,5} give 3..5; without one, tags {3,7} give 3..7; tags {3,5} with
		// a line fail, since 2 is not 3.
		cut.StartPageIndex = min;
		cut.EndPageIndex = max;
		cut.PagesToAddTo = PagesToAddTo.CurrentPage;
		// The range always spans every page from min to max, even when only its ends were tagged.
		cut.SpecifiedPageRange = PageRangeHelper.GetPageRangeFromPageIndices(Enumerable.Range(min, max - min + 1));

		return true;
	}

	/// <summary>
	/// The pages a model is where it is, read as its own file would.
	/// </summary>
	public static IReadOnlySet<int> ExpectedPages(CanvasObjectModel model, IFile file)
	{
		// The foldouts of the file, read once and held on to for every page.
		var foldouts = model is PageNumbersCanvasObjectModel ? FoldoutLayout.GetFoldouts(file) : null;

		// Indices are zero-based, while IsVisibleOnPage and GetPageText receive the one-based page
		// number i + 1.
		return Enumerable.Range(0, file.NumPages)
			.Where(i => model.PagesToAddTo.IsVisibleOnPage(model.SpecifiedPageRange, i + 1, file.NumPages))
			.Where(i =>
			{
				// Only where whatever is put on it takes the page it is on — a page number has nothing to
				// do on a page that says none, whatever "add to all pages" means elsewhere.
				return model is not PageNumbersCanvasObjectModel numbers || PageNumbering.GetPageText(numbers, file.FullFileName, i + 1, file.NumPages, foldouts) is not null;
			})
			.ToHashSet();
	}

	private static string Comparable(CanvasObjectModel model)
	{
		// Works on a copy, so blanking the file name leaves the model being grouped untouched.
		var copy = SavedCanvasObjects.Copy(model);

		copy.SpecifiedFullFileName = "";

		return SavedCanvasObjects.ToJson(copy);
	}

	/// <summary>
	/// Keeps the Id the model was saved with, or gives it its own where that Id is already in use or
	/// has already been handed out.
	/// </summary>
	private static CanvasObjectModel WithIdOfItsOwn(CanvasObjectModel model, HashSet<Guid> used)
	{
		// HashSet.Add returns false for an Id already present; the new Guid is recorded too, so no
		// later model can take it.
		if (!used.Add(model.Id))
		{
			model.Id = Guid.NewGuid();
			used.Add(model.Id);
		}

		return model;
	}

	/// <summary>
	/// A save as it was read from the disc of the file that made it.
	/// </summary>
	public sealed record SavedFile(IFile File, SavedCanvasObjects.Store? Store, IReadOnlyDictionary<Guid, IReadOnlySet<int>> Tags);

	/// <summary>
	/// What a file's saves say is there, in one list, and where each of them lay out.
	///
	/// <see cref="RecoveredIds" /> is, for each file, the Ids of the objects that were read from its save.
	/// </summary>
	public sealed record Recovered(IReadOnlyList<CanvasObjectModel> Objects, IReadOnlyDictionary<IFile, IReadOnlySet<Guid>> RecoveredIds);
}
