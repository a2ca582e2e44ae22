using System.Collections.ObjectModel;

namespace rallezo.Infrastructure.Sorting;

public static class ObservableCollectionExtensions
{
	/// <summary>
	/// Sorts the collection in place by a text key with numbers in number order. Items are moved
	/// rather than replaced, so bound views keep their items and selection.
	/// </summary>
	public static void SortAlphaNumeric<T>(this ObservableCollection<T> collection, Func<T, string> keySelector)
	{
		var sorted = collection.OrderByAlphaNumeric(keySelector).ToList();
		for (var target = 0; target < sorted.Count; target++)
		{
			var current = collection.IndexOf(sorted[target], target);
			if (current != target)
			{
				collection.Move(current, target);
			}
		}
	}

	private static int IndexOf<T>(this ObservableCollection<T> collection, T item, int from)
	{
		for (var i = from; i < collection.Count; i++)
		{
			if (EqualityComparer<T>.Default.Equals(collection[i], item)) return i;
		}

		return -1;
	}
}
